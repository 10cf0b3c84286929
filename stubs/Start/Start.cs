/*
 * Start on this machine, not part of the Windows tool. Mono's registry is the Unix one, so this points
 * RegistryKey at Mono's Win32 registry API (advapi32, answered by native.c) and then runs the real
 * JalroFen.exe beside it with the user's arguments, exiting with its return value.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

static class Start
{
    static int Main(string[] args)
    {
        Type api = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.Win32RegistryApi", true);
        typeof(RegistryKey).GetField("RegistryApi", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(api, true));
        return AppDomain.CurrentDomain.ExecuteAssembly(AppDomain.CurrentDomain.BaseDirectory + "JalroFen.exe", args);
    }
}
