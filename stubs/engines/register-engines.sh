#!/bin/sh
# Stand-in for what the LibreOffice and Google Chrome installers write into the Windows registry.
# DocumentConverter finds its engines only through these two values, and Mono keeps a registry of
# its own (HKEY_CURRENT_USER is $HOME/.mono/registry/CurrentUser). This writes them there through
# Mono's Microsoft.Win32.Registry, pointing at the wrappers beside this script:
#   HKCU\SOFTWARE\LibreOffice\UNO\InstallPath, default value: this folder (holds soffice.exe)
#   HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe, default value: ./chrome.exe
# Run once before the program or the tests: sh stubs/engines/register-engines.sh
set -e
dir=$(cd "$(dirname "$0")" && pwd)
csharp /dev/stdin <<EOF
Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\LibreOffice\UNO\InstallPath", "", @"$dir");
Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", @"$dir/chrome.exe");
EOF
