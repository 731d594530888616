@echo off
"%~dp0RemoteHost.exe" --install
