# Stand-in for Windows' Get-AppxPackage (module Appx): the registered packages are the folders of stubs/packages,
# each named like a package full name, Name_Version_Arch__PublisherId.
function Get-AppxPackage([string]$Name='*'){
    Get-ChildItem -Directory (Join-Path (Split-Path $PSScriptRoot) packages)|?{($_.Name -split '_')[0] -like $Name}|%{
        $n,$v,$a,$r,$publisher=$_.Name -split '_'
        [pscustomobject]@{Name=$n;Version=$v;PackageFullName=$_.Name;PackageFamilyName="${n}_$publisher";InstallLocation=$_.FullName}}
}
