@echo off
rem Runs the bundled TAP-Windows installer, a tap-windows-*.exe placed beside this file.
rem AdaptersManager.InstallAdapter starts it elevated in this folder and waits for it.
setlocal
cd /d "%~dp0"
for %%I in (tap-windows-*.exe) do set "INSTALLER=%%I"
if not defined INSTALLER (
    echo No tap-windows-*.exe installer in %~dp0
    exit /b 1
)
"%INSTALLER%"
