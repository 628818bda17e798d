using System;
using System.Diagnostics;
using System.IO;

namespace InstaladorBeldafen.Tests
{
    // Arranca o InstaladorBeldafen.exe compilado como processo (sob Mono, através de "mono").
    internal static class TestHost
    {
        public static (int ExitCode, string Output) RunExe(string args)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(TestHost).Assembly.Location), "InstaladorBeldafen.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }
}
