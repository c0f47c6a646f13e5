# Checks for (-Mode Check) and installs (-Mode Apply) the program's own update, described by the release manifest
# at ManifestUrl, {"version":"X.Y.Z","url":"https://.../file.exe","sha256":"<hex>"}; both are fetched over https only.
param([string]$Mode,[string]$ManifestUrl,[string]$CurrentVersion,[string]$CurrentExe,[int]$AppPid)
$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue'
trap{[Console]::Error.WriteLine($_.Exception.Message);exit 1}
function Assert-Https($url){if(([uri]$url).Scheme -ne 'https'){throw "Refused: $url is not https."};$url}
$m=(Invoke-WebRequest (Assert-Https $ManifestUrl) -UseBasicParsing).Content|ConvertFrom-Json
if([version]$m.version -le [version]$CurrentVersion){"$CurrentVersion is up to date.";exit}
if($Mode -eq 'Check'){"An update $($m.version) is available.";exit}
$file=[IO.Path]::GetTempFileName();Invoke-WebRequest (Assert-Https $m.url) -UseBasicParsing -OutFile $file
if((Get-FileHash $file -Algorithm SHA256).Hash -ne $m.sha256){Remove-Item $file;throw "The download of $($m.version) does not match its SHA-256; nothing was replaced."}
# A detached helper, run by this same PowerShell, waits for the program to end, puts the file in its place and starts it.
$env:UPDATE_FILE=$file;$env:UPDATE_EXE=$CurrentExe;$env:UPDATE_PID=$AppPid
$helper='Wait-Process -Id $env:UPDATE_PID -ErrorAction SilentlyContinue;Copy-Item -LiteralPath $env:UPDATE_FILE $env:UPDATE_EXE -Force;Start-Process $env:UPDATE_EXE'
# PowerShell run by the dotnet host (the .NET tool) is started as dotnet <its dll>.
$ps=(Get-Process -Id $PID).Path;$dll=if($ps -match 'dotnet(\.exe)?$'){'"'+[Environment]::GetCommandLineArgs()[0]+'" '}
$si=New-Object Diagnostics.ProcessStartInfo $ps,"$dll-NoProfile -NonInteractive -EncodedCommand $([Convert]::ToBase64String([Text.Encoding]::Unicode.GetBytes($helper)))"
$si.UseShellExecute=$false;$si.RedirectStandardOutput=$true;$si.RedirectStandardError=$true;[void][Diagnostics.Process]::Start($si)
"Validated update $($m.version); it is installed when this program closes."
