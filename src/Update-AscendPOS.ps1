# Started by AscendPOS to install a verified update: waits for the app to exit, runs the installer
# with administrator approval, then starts the app again.
param(
    [Parameter(Mandatory=$true)][string]$Installer,
    [Parameter(Mandatory=$true)][string]$App,
    [Parameter(Mandatory=$true)][int]$WaitPid
)
$ErrorActionPreference = 'Stop'
$running = Get-Process -Id $WaitPid -ErrorAction SilentlyContinue
if ($running) { $running.WaitForExit() }
Start-Process -FilePath $Installer -Verb RunAs -Wait
Start-Process -FilePath $App
