/*
 * Finds the architecture-specific WebView2 loader folder under the resource folder, then uses it
 * to query the available WebView2 runtime version.
 */
using System;
using System.IO;

using Microsoft.Web.WebView2.Core;

namespace WelneLor;

internal static class ComponenteWeb
{
    public static string CarpetaCargador()
    {
        string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        string carpeta = arch.Equals("ARM64", StringComparison.OrdinalIgnoreCase) ? "arm64"
                       : Environment.Is64BitProcess ? "x64" : "x86";
        return Path.Combine(Recursos.Carpeta, "wv2", carpeta);
    }

    public static string Version()
    {
        // The loader folder is set first because WebView2 fixes its loader path at the first
        // environment call.
        CoreWebView2Environment.SetLoaderDllFolderPath(CarpetaCargador());
        return CoreWebView2Environment.GetAvailableBrowserVersionString(null);
    }
}
