@echo off
"%~dp0RemoteHost.exe" --uninstall
