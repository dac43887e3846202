@"BriterelPs.exe" -NoProfile -NonInteractive -File "%~dp0../Engine/Scripts/Reverse-Ssh.ps1" -Do remove %*
