// Stand-in for Microsoft's Visual C++ x64 redistributable installer (not to be had here). Run with
// /install /quiet /norestart it marks the runtime installed in the registry, where
// Prerrequisitos looks, and exits 0; VCREDIST_FALSO_CODIGO makes it exit with that code instead
// (1602: the user's refusal) without marking anything. Linux keeps only the low 8 bits of an exit
// code, so under Mono 1602 arrives as 66 and takes the launcher's other-failure branch.
using System;
using Microsoft.Win32;

static class VcRedistFalso
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0) return 87;
        int codigo;
        if (int.TryParse(Environment.GetEnvironmentVariable("VCREDIST_FALSO_CODIGO"), out codigo)) return codigo;
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (RegistryKey k = b.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            k.SetValue("Installed", 1, RegistryValueKind.DWord);
        return 0;
    }
}
