# The program's jobs on the registered installations of the desktop app: -Mode Scan prints them as a JSON
# array; -Mode Restart -Selected <Base64 of a JSON array of their keys> restarts those that are chosen.
param([string]$Mode,[string]$Selected)
$ErrorActionPreference='Stop'
trap{[Console]::Error.WriteLine($_.Exception.Message);exit 1}
$packages=@(Get-AppxPackage -Name '*ChatGPT*')
function Get-AppProcess($p){Get-Process|?{$_.Path -and $_.Path.StartsWith($p.InstallLocation,'OrdinalIgnoreCase')}}
if($Mode -eq 'Scan'){
    $rows=@(foreach($p in $packages){$n=@(Get-AppProcess $p).Count
        [pscustomobject]@{Key=$p.PackageFullName;Name="$($p.Name) $($p.Version)";State=if($n){'Running'}else{'Not running'};ProcessCount=$n}})
    ConvertTo-Json -InputObject $rows -Compress
}elseif($Mode -eq 'Restart'){
    $keys=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($Selected))|ConvertFrom-Json
    $chosen=@(foreach($k in $keys){$p=$packages|?{$_.PackageFullName -eq $k};if(!$p){throw "No registered installation has the key $k."};$p})
    foreach($p in $chosen){$procs=@(Get-AppProcess $p);$procs|Stop-Process -Force;$procs|Wait-Process -ErrorAction SilentlyContinue
        $id=@(([xml](Get-Content -LiteralPath (Join-Path $p.InstallLocation AppxManifest.xml) -Raw)).Package.Applications.Application)[0].Id
        explorer.exe "shell:AppsFolder\$($p.PackageFamilyName)!$id"}
    "Restarted $($chosen.Count) installation(s)."
}
