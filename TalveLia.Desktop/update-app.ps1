# Installs a downloaded TalveLia update. MainWindow.TryApplyUpdate starts it as
# "-File update-app.ps1 -Job <job>\job.json" and closes once the "started" marker appears; the outcome
# goes to result.json, which ReportLastUpdate shows on the next start. Saved as UTF-8 with BOM so
# Windows PowerShell 5.1 reads the Russian messages correctly.
param([Parameter(Mandatory)][string]$Job)
$ErrorActionPreference = 'Stop'
$Job = [IO.Path]::GetFullPath($Job)
$folder = [IO.Path]::GetDirectoryName($Job)
$info = [IO.File]::ReadAllText($Job) | ConvertFrom-Json
# Failures up to here exit with an error on stderr, which the app shows via BuildExitReason.
if ($info.format -ne 2) { throw "Неизвестный формат задания обновления: $($info.format)." }
$target = $info.target
$previous = Join-Path $folder 'previous'
# The acknowledgement accepts only a receipt named "ready" beside job.json in a folder directly
# under the updates root, which is this job folder.
$receipt = Join-Path $folder 'ready'
# UpdateHandshake.Decide checks only that the marker exists.
[IO.File]::WriteAllText((Join-Path $folder 'started'), "$PID")

function Running($id, [long]$ticks) {
    # A pid can be reused, so only a process with the recorded start time counts as the old app.
    try {
        $process = Get-Process -Id $id -ErrorAction SilentlyContinue
        return $process -and [Math]::Abs($process.StartTime.ToUniversalTime().Ticks - $ticks) -lt 10000000
    } catch { return $false }
}

function Fill($from, $to) {
    # Empties $to, then copies the contents of $from (if any). Retried because files of the closed
    # app can stay locked for a moment (antivirus, Explorer).
    for ($try = 1; ; $try++) {
        try {
            Get-ChildItem -LiteralPath $to -Force | Remove-Item -Recurse -Force
            if ($from) { Get-ChildItem -LiteralPath $from -Force | Copy-Item -Destination $to -Recurse -Force }
            return
        } catch {
            if ($try -ge 10) { throw }
            Start-Sleep -Seconds 1
        }
    }
}

function Shortcut {
    # The dialog offers to redirect the TalveLia shortcut: TalveLia.lnk and links to the old exe on the
    # desktop and in the Start menu are pointed at the new folder.
    $shell = New-Object -ComObject WScript.Shell
    $old = Join-Path $info.current 'TalveLia.exe'
    foreach ($dir in [Environment]::GetFolderPath('Desktop'), [Environment]::GetFolderPath('Programs')) {
        Get-ChildItem -LiteralPath $dir -Filter *.lnk -Force -ErrorAction SilentlyContinue |
            Where-Object { $_.Name -eq 'TalveLia.lnk' -or $shell.CreateShortcut($_.FullName).TargetPath -eq $old } |
            ForEach-Object {
                $link = $shell.CreateShortcut($_.FullName)
                $link.TargetPath = Join-Path $target 'TalveLia.exe'
                $link.WorkingDirectory = $target
                $link.Save()
            }
    }
}

function Launch($dir, $arguments) {
    # Process.Start rather than Start-Process, which reads brackets in -WorkingDirectory as wildcards.
    $start = New-Object Diagnostics.ProcessStartInfo -ArgumentList (Join-Path $dir 'TalveLia.exe'), $arguments
    $start.WorkingDirectory = $dir
    $start.UseShellExecute = $true
    [Diagnostics.Process]::Start($start)
}

function Result($state, $message) {
    $json = ConvertTo-Json -Compress -InputObject @{ state = $state; message = $message; version = $info.version }
    [IO.File]::WriteAllText((Join-Path $folder 'result.json'), $json)
}

$closed = $false
$touched = $false
$new = $null
try {
    $deadline = (Get-Date).AddSeconds(60)
    while (Running $info.pid $info.started) {
        if ((Get-Date) -gt $deadline) { throw 'Прежняя версия TalveLia не закрылась за 60 с.' }
        Start-Sleep -Milliseconds 500
    }
    $closed = $true
    [void][IO.Directory]::CreateDirectory($target)
    # The previous copy stays in the job folder; CleanUpdates keeps an unfinished job that holds one.
    if (Get-ChildItem -LiteralPath $target -Force) {
        [void][IO.Directory]::CreateDirectory($previous)
        Get-ChildItem -LiteralPath $target -Force | Copy-Item -Destination $previous -Recurse -Force
    }
    $touched = $true
    Fill (Join-Path $folder 'payload') $target
    # The new exe must run from the target folder: the acknowledgement compares its own folder with
    # the job's target and its version with the job's version.
    $new = Launch $target "--talvelia-update-ack `"$receipt`""
    # The app keeps trying to write the receipt for 85 s after it starts.
    $deadline = (Get-Date).AddSeconds(120)
    while ($true) {
        try {
            if ([version](([IO.File]::ReadAllText($receipt) | ConvertFrom-Json).version) -eq [version]$info.version) { break }
        } catch { }
        if ($new.HasExited) { throw 'Новая версия TalveLia завершилась, не подтвердив запуск.' }
        if ((Get-Date) -gt $deadline) { throw 'Новая версия TalveLia не подтвердила запуск за 120 с.' }
        Start-Sleep -Milliseconds 500
    }
    $note = ''
    if ($info.shortcut) {
        try { Shortcut } catch { $note = "Ярлык не обновлён: $($_.Exception.Message)" }
    }
    Result 'installed' $note
} catch {
    $reason = $_.Exception.Message
    if ($new -and -not $new.HasExited) {
        Stop-Process -Id $new.Id -Force -ErrorAction SilentlyContinue
        [void]$new.WaitForExit(10000)
    }
    if ($touched) {
        try {
            if ([IO.Directory]::Exists($previous)) { Fill $previous $target } else { Fill $null $target }
        } catch { $reason += " Прежнюю версию вернуть не удалось: $($_.Exception.Message)" }
    }
    Result 'failed' $reason
    # The old app closed for this update, so the version that is in place again is started; it
    # reports result.json.
    $old = Join-Path $info.current 'TalveLia.exe'
    if ($closed -and [IO.File]::Exists($old)) { [void](Launch $info.current '') }
    exit 1
}
