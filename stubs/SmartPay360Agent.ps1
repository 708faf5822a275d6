# Stand-in for the SmartPay360 agent, which the setup installs and which syncs the shop's data
# with the server. This one only logs that it ran, with the interval from agent.config.json.
param([switch]$Once)
$config = Get-Content (Join-Path $PSScriptRoot 'agent.config.json') -Raw | ConvertFrom-Json
$line   = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '  Stand-in agent ran (interval ' + $config.interval_minutes + ' min)'
Add-Content -Path (Join-Path $PSScriptRoot 'SmartPay360Agent.log') -Value $line
Write-Output $line
exit 0
