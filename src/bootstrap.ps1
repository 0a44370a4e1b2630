# Downloads, verifies and installs the current signed Gadget Arena client release for the current
# user. Runs under Windows PowerShell 5.1 as well as PowerShell 7.
param(
    [Parameter(Mandatory = $true)][string]$ServerBaseUrl,
    [Parameter(Mandatory = $true)][string]$ReleasePublicKeyPath,
    [Parameter(Mandatory = $true)][string]$ReleaseChannel
)

$ErrorActionPreference = 'Stop'
# Windows PowerShell downloads far more slowly while it draws a progress bar.
$ProgressPreference = 'SilentlyContinue'

$releaseUrl = $ServerBaseUrl.TrimEnd('/') + "/releases/$ReleaseChannel/GadgetArena.zip"
$zipPath = Join-Path (Get-Location) 'GadgetArena.zip'
$signaturePath = "$zipPath.sig"
Write-Output "Downloading $releaseUrl"
Invoke-WebRequest -UseBasicParsing -Uri $releaseUrl -OutFile $zipPath
Invoke-WebRequest -UseBasicParsing -Uri "$releaseUrl.sig" -OutFile $signaturePath

$key = Get-Content -Raw -Path $ReleasePublicKeyPath | ConvertFrom-Json
$keyParameters = New-Object System.Security.Cryptography.RSAParameters
$keyParameters.Modulus = [Convert]::FromBase64String($key.modulus)
$keyParameters.Exponent = [Convert]::FromBase64String($key.exponent)
$rsa = [System.Security.Cryptography.RSA]::Create()
$rsa.ImportParameters($keyParameters)
$signatureValid = $rsa.VerifyData(
    [IO.File]::ReadAllBytes($zipPath),
    [IO.File]::ReadAllBytes($signaturePath),
    [System.Security.Cryptography.HashAlgorithmName]::SHA256,
    [System.Security.Cryptography.RSASignaturePadding]::Pkcs1)
if (-not $signatureValid) {
    throw "The release signature does not match the release public key: $releaseUrl"
}
Write-Output 'Release signature verified'

$productRoot = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Gadget Arena'
$clientPath = Join-Path $productRoot 'Client'
$stagingPath = Join-Path $productRoot 'Client.staging'
$previousPath = Join-Path $productRoot 'Client.previous'
# Leftovers of an interrupted run would otherwise be moved into or mixed with this one.
Remove-Item -Path $stagingPath, $previousPath -Recurse -Force -ErrorAction Ignore
$hadPrevious = Test-Path -Path $clientPath
try {
    Expand-Archive -Path $zipPath -DestinationPath $stagingPath
    if ($hadPrevious) {
        Move-Item -Path $clientPath -Destination $previousPath
    }
    Move-Item -Path $stagingPath -Destination $clientPath

    $userPath = [Environment]::GetEnvironmentVariable('Path', 'User')
    if (($userPath -split ';') -notcontains $clientPath) {
        [Environment]::SetEnvironmentVariable('Path', "$userPath;$clientPath".TrimStart(';'), 'User')
    }
}
catch {
    Write-Output 'Installation failed, restoring the previous installation'
    Remove-Item -Path $stagingPath -Recurse -Force -ErrorAction Ignore
    if (Test-Path -Path $previousPath) {
        Remove-Item -Path $clientPath -Recurse -Force -ErrorAction Ignore
        Move-Item -Path $previousPath -Destination $clientPath
    }
    elseif (-not $hadPrevious) {
        Remove-Item -Path $clientPath -Recurse -Force -ErrorAction Ignore
    }
    throw
}
Remove-Item -Path $previousPath -Recurse -Force -ErrorAction Ignore
Write-Output "Installed to $clientPath"
