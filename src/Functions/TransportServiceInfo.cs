/*
 * Describes one installable service entry: its identity and display text, how its executables are
 * found (per-architecture exe names, or a directory with a main exe), availability flags, nested
 * bundle entries, legacy names to migrate from, and download sources. ResolveDirectDownloadUrl
 * holds the only logic and picks a direct URL for the running OS.
 */
using System;

namespace InstaladorBeldafen.Functions
{
    public class TransportServiceInfo
    {
        public string Name { get; set; }
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string LogoResource { get; set; }

        public bool IsDirectoryBased { get; set; }
        public string X86Exe { get; set; }
        public string X64Exe { get; set; }

        public string DirectoryName { get; set; }
        public string MainExe { get; set; }

        public bool Available { get; set; }
        public bool ComingSoon { get; set; }

        public TransportServiceInfo[] Bundle { get; set; }

        public string[] LegacyMsiNames { get; set; }
        /// <summary>Nomes de serviço antigos a remover antes de instalar o actual (migração de nome).</summary>
        public string[] LegacyServiceNames { get; set; }

        /// <summary>URL directo (sem token) para produtos não-transportes.</summary>
        public string DirectDownloadUrl { get; set; }

        /// <summary>URL directo por arquitectura do OS (x86/x64).</summary>
        public string DirectDownloadUrlX86 { get; set; }
        public string DirectDownloadUrlX64 { get; set; }

        /// <summary>URL directo para a arquitectura do OS actual (cai no genérico se não houver por-arch).</summary>
        public string ResolveDirectDownloadUrl()
        {
            // Per-architecture URLs take priority when either is set. The OS bitness picks the
            // first choice and the other architecture is the fallback, so a 64-bit OS with only an
            // x86 URL gets the x86 one. The generic URL is used only when both are empty, and it
            // may itself be null.
            if (!string.IsNullOrEmpty(DirectDownloadUrlX86) || !string.IsNullOrEmpty(DirectDownloadUrlX64))
            {
                string first = Environment.Is64BitOperatingSystem ? DirectDownloadUrlX64 : DirectDownloadUrlX86;
                string fallback = Environment.Is64BitOperatingSystem ? DirectDownloadUrlX86 : DirectDownloadUrlX64;
                return string.IsNullOrEmpty(first) ? fallback : first;
            }
            return DirectDownloadUrl;
        }

        public ManifestService DownloadInfo { get; set; }
    }
}
