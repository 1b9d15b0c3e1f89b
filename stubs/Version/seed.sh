#!/bin/sh
# Stand-in for what the Version dialog reads on Windows: the uninstall list of the registry and
# the CODESYS folders of c:\Program Files\. It seeds a few uninstall entries into Mono's registry
# (as root: the machine's keys) and makes, in the working directory, the folder that Mono opens
# for c:\Program Files\ (a folder literally named so) holding CODESYS version folders. Run it in
# the directory where GReSTIC is started.
set -e
csharp -e '
foreach (string[] entry in new[] {
    new[] { "Factory I/O", "2.5.2" },
    new[] { "EcoStruxure Control Expert", "15.0" },
    new[] { "Unity Pro", "13.1" } })
{
    var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + entry[0].Replace("/", ""));
    key.SetValue("DisplayName", entry[0]);
    key.SetValue("DisplayVersion", entry[1]);
    key.Close();
}'
mkdir -p 'c:\Program Files\/CODESYS 3.5.16.0' 'c:\Program Files\/CODESYS 3.5.17.1' 'c:\Program Files\/CODESYS 3.5.17.2'
