/*
 * Sets up a Windows workstation from one static helper class. It clones a local receipt printer
 * from an existing one and tunes its paper settings through winspool calls and the registry,
 * prints a test slip, creates and removes web shortcuts, finds and deletes leftovers of an older
 * install, and installs background services by copying files and driving sc.exe. Most child
 * processes go through RunProcess, which starts a hidden process and returns its exit code and, on
 * request, its captured output. Install state is written under an HKLM key as steps complete and
 * read back by ReadInstallRecord when uninstalling. Most methods log through an optional callback
 * and swallow errors; InstallTransportService instead throws when folder creation, copying or sc
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using InstaladorBeldafen.Controls;
using Microsoft.Win32;

namespace InstaladorBeldafen.Functions
{
    /// <summary>
    /// Holds no instance state; the only shared data are the readonly tables and constants below.
    /// Order matters only where one step needs another's result: ApplyPaperDevMode needs the cloned
    /// printer to exist, and ReadInstallRecord only sees what the Record methods and
    /// RegisterInControlPanel wrote.
    /// </summary>
    public static class HelpFunctions
    {
        // ─── Constantes ────────────────────────────────────────────────────────────

        public const string PrinterName = "Beldafen Recibos";
        /// <summary>
        /// Install folder for the extracted icons, the copied installer exe and the transport
        /// subfolder. In a 32-bit process on 64-bit Windows, SpecialFolder.ProgramFiles resolves to
        /// the x86 Program Files folder.
        /// </summary>
        public static readonly string BeldafenInstallDir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BELDAFEN");
        /// <summary>
        /// Each transport service lives in a DirectoryName subfolder of this path.
        /// InstallTransportService and UninstallTransportService both build the path the same way,
        /// so they stay in step.
        /// </summary>
        public static readonly string BeldafenTransportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BELDAFEN", "transportes");

        /// <summary>
        /// Accepted roll widths in millimetres. IsValidPaperWidth accepts any width that is
        /// strictly less than 2 mm from one of these values.
        /// </summary>
        private static readonly float[] ValidWidthsMm = { 57f, 58f, 72f, 76f, 80f };

        /// <summary>
        /// Shortcut table. Name is the .url file name and also a match key for legacy detection.
        /// Url is written into the file and searched for on uninstall. Icon is both the embedded
        /// resource suffix and the file name used in the install folder.
        /// </summary>
        private static readonly (string Name, string Url, string Icon)[] WebShortcuts =
        {
            ("Terminal Beldafen",  "https://terminal.beldafen.example",  "beldafen.ico"),
            ("Portal do Agente",  "https://portal.beldafen.example",    "portal.ico"),
            ("SCUTS",             "https://appserver2.ctt.pt/fepme/app/open/payment-reference/request.jspx", "scut.ico"),
            ("Suporte BELDAFEN",   "https://suporte.beldafen.example",   "support.ico"),
        };

        /// <summary>
        /// Case-insensitive substrings. IsLegacyShortcut always searches this list together with
        /// BeldafenWebUrls, so a fragment listed in either one marks a shortcut as legacy.
        /// </summary>
        private static readonly string[] LegacyUrls = { "beldafen.example/Beldafen.Apps.Payments.WebWrapper" };
        /// <summary>
        /// The entries are host and path fragments with no scheme, so they match both http and
        /// https links and also any longer URL that contains them.
        /// </summary>
        private static readonly string[] BeldafenWebUrls =
        {
            "terminal.beldafen.example", "portal.beldafen.example", "downloads.beldafen.example",
            "appserver2.ctt.pt/fepme/app/open/payment-reference",
            "ctt.pt/fepme/app/open/paymentReference",
            "anydesk.com/pt/downloads/windows",
        };
        /// <summary>
        /// This property is computed on every read, so each access rescans the ClickOnce store
        /// through LegacyClickOnceDirs. The three fixed per-user and machine data folders come
        /// first and the store matches follow.
        /// </summary>
        private static string[] LegacyDataDirs => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beldafen"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),      "Beldafen"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Beldafen"),
        }.Concat(LegacyClickOnceDirs()).ToArray();

        /// <summary>
        /// Broadcast target for SendMessageTimeout, so every top-level window receives the
        /// setting-change and device-change notices after the printer is created.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private const uint PRINTER_ALL_ACCESS      = 0x000F000C;
        private const uint PRINTER_ATTRIBUTE_LOCAL  = 0x00000040;
        private const uint PRINTER_ATTRIBUTE_HIDDEN = 0x00000020;
        /// <summary>
        /// DocumentProperties modes. The output flag alone reads the driver's current DEVMODE.
        /// Combined with the input flag, the driver merges the given DEVMODE and writes a validated
        /// copy to the output buffer.
        /// </summary>
        private const uint DM_OUT_BUFFER = 2, DM_IN_BUFFER = 8;
        private const uint WM_SETTINGCHANGE = 0x001A, WM_DEVICECHANGE = 0x0219, DBT_DEVNODES_CHANGED = 0x0007, SMTO_ABORTIFHUNG = 0x0002;
        /// <summary>
        /// Byte offset of the form-name field inside a DEVMODE. ReadDevModeFormName and
        /// WriteDevModeFormName both work on 32 UTF-16 units (64 bytes) starting here.
        /// </summary>
        private const int DEVMODE_FORMNAME_OFFSET = 102;
        /// <summary>
        /// File names without extension. A .lnk file with one of these names is treated as legacy
        /// even when its target matches nothing.
        /// </summary>
        private static readonly string[] LegacyLnkShortcutNames =
    { "Beldafen - Terminal Web", "Beldafen Portal do Agente", "Beldafen Suporte", "Scuts" };

        // ─── Win32 ─────────────────────────────────────────────────────────────────

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr hPrinter, IntPtr pDefault);

        /// <summary>
        /// Second binding to the same winspool entry point. It takes PRINTER_DEFAULTS by reference
        /// so the caller can ask for an access level; the plain OpenPrinter passes a null default
        /// instead.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinterFull(string name, out IntPtr hPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "DeletePrinter", SetLastError = true)]
        private static extern bool DeletePrinter(IntPtr hPrinter);

        /// <summary>
        /// Callers use this twice: first with a null buffer and size 0 to learn the needed size in
        /// pcbNeeded, then with a buffer of that size.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, uint dwLevel, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Level 2 expects a PRINTER_INFO_2 whose string fields are native pointers, which is why
        /// PRINTER_INFO_2_WRITE is used. It returns a handle the caller must close, or zero on
        /// failure.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "AddPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr AddPrinter(IntPtr pName, uint Level, ref PRINTER_INFO_2_WRITE pPrinter);

        /// <summary>
        /// With fMode 0 and no buffers it returns the DEVMODE size the driver needs. With buffers
        /// it fills or merges them and returns a positive value on success.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "DocumentProperties", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, uint fMode);

        /// <summary>
        /// ApplyPaperDevMode calls this with levels 2 and 9 and command 0, and does not check the
        /// result.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetPrinter(IntPtr hPrinter, uint dwLevel, IntPtr pPrinter, uint dwCommand);

        /// <summary>
        /// Called after shortcut files are written or removed, so the shell refreshes its view.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// String lParam overload, used to name the "Printers" section in the setting-change
        /// broadcast.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// Raw integer lParam overload of the same API, used for the device-change broadcast.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
        private static extern IntPtr SendMessageTimeoutInt(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        // ─── Impressoras locais ────────────────────────────────────────────────────

        public static List<string> GetInstalledPrinters()
        {
            // Copies the InstalledPrinters collection into a new list, so callers get an editable
            // snapshot in enumeration order.
            var list = new List<string>();
            // The loop variable is typed as string because the collection's enumerator yields
            // object.
            foreach (string p in PrinterSettings.InstalledPrinters) list.Add(p);
            return list;
        }

        /// <summary>
        /// Uses a case-insensitive ordinal match: a name that differs only in letter case counts as
        /// installed.
        /// </summary>
        public static bool PrinterExists(string name)
        {
            foreach (string p in PrinterSettings.InstalledPrinters)
                if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Reports the default paper of printerName in millimetres together with a width check.
        /// Returns (0, 0, false) when the settings cannot be read, so callers can treat a zero
        /// width as "unknown".
        /// </summary>
        public static (float WidthMm, float HeightMm, bool IsValid) GetPrinterPaperInfo(string printerName)
        {
            try
            {
                var ps   = new PrinterSettings { PrinterName = printerName };
                // DefaultPageSettings reflects the driver's current default paper, not every paper
                // size the printer offers.
                PaperSize sz = ps.DefaultPageSettings.PaperSize;
                // PaperSize is measured in hundredths of an inch, and 0.254 converts that to
                // millimetres. For example, a width of 315 gives 80.01 mm, which is accepted
                // against 80.
                float w = sz.Width  * 0.254f;
                float h = sz.Height * 0.254f;
                return (w, h, IsValidPaperWidth(w));
            }
            catch { return (0, 0, false); }
        }

        public static bool IsValidPaperWidth(float widthMm)
        {
            // The tolerance is strict. 74 mm is exactly 2 mm from both 72 and 76, so it is
            // rejected. 78.5 mm is 1.5 mm from 80, so it is accepted.
            return ValidWidthsMm.Any(v => Math.Abs(v - widthMm) < 2.0f);
        }

        // ─── Impressora Beldafen Recibos ────────────────────────────────────────────

        private static string EscapePs(string s) => s?.Replace("'", "''") ?? "";

        /// <summary>
        /// Confirms the spooler really registered the printer by looking for its registry key,
        /// rather than trusting the AddPrinter result. Any registry error counts as absent.
        /// </summary>
        private static bool CheckHklmPrinter(string printerName)
        {
            // Opens the key read-only and disposes it at once; only whether it exists matters.
            try { using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Control\Print\Printers\{printerName}"); return key != null; }
            catch { return false; }
        }

        /// <summary>
        /// Builds a PRINTER_INFO_2 from unmanaged UTF-16 copies of each string, calls AddPrinter
        /// for the local machine and closes the returned handle immediately. Returns true only when
        /// a handle came back.
        /// </summary>
        private static bool AddLocalPrinterPInvoke(string name, string driver, string port, string printProc, string datatype, uint attributes)
        {
            var pName     = Marshal.StringToHGlobalUni(name);
            var pPort     = Marshal.StringToHGlobalUni(port);
            var pDriver   = Marshal.StringToHGlobalUni(driver);
            var pPP       = Marshal.StringToHGlobalUni(printProc);
            var pDataType = Marshal.StringToHGlobalUni(datatype);
            // One shared empty string backs the comment, location, separator file and parameters
            // fields. It is still freed only once, in the finally block.
            var pEmpty    = Marshal.StringToHGlobalUni("");
            try
            {
                // No DEVMODE and no security descriptor are passed, so the new printer starts with
                // driver defaults; ApplyPaperDevMode sets the paper later.
                var pi2 = new PRINTER_INFO_2_WRITE
                {
                    pServerName = IntPtr.Zero, pPrinterName = pName, pShareName = IntPtr.Zero,
                    pPortName = pPort, pDriverName = pDriver, pComment = pEmpty, pLocation = pEmpty,
                    pDevMode = IntPtr.Zero, pSepFile = pEmpty, pPrintProcessor = pPP,
                    pDatatype = pDataType, pParameters = pEmpty, pSecurityDescriptor = IntPtr.Zero,
                    Attributes = attributes, Priority = 1, DefaultPriority = 1,
                };
                // A null server name means the local machine; level 2 matches the structure passed
                // in.
                var h = AddPrinter(IntPtr.Zero, 2, ref pi2);
                // The Win32 error is not read here. The caller checks the registry and falls back
                // to other methods.
                if (h == IntPtr.Zero) return false;
                ClosePrinter(h);
                return true;
            }
            finally
            {
                // Runs on every exit path, so each HGlobal allocated above is released whether or
                // not AddPrinter succeeded.
                Marshal.FreeHGlobal(pName); Marshal.FreeHGlobal(pPort); Marshal.FreeHGlobal(pDriver);
                Marshal.FreeHGlobal(pPP); Marshal.FreeHGlobal(pDataType); Marshal.FreeHGlobal(pEmpty);
            }
        }

        /// <summary>
        /// Overwrites the device-name field at the start of the DEVMODE, so a buffer copied from
        /// the source printer names the clone instead.
        /// </summary>
        private static void PatchDevModeDeviceName(IntPtr dm, string name)
        {
            // Caps the name at 31 characters so the name plus its terminator fits the 64 zeroed
            // bytes: 31 characters plus the null make 32 UTF-16 units, which is 64 bytes.
            string safe = name.Length > 31 ? name.Substring(0, 31) : name;
            byte[] b = Encoding.Unicode.GetBytes(safe + "\0");
            // Clears the whole field first, so no tail of a longer source name is left behind
            // after a shorter clone name.
            for (int i = 0; i < 64; i++) Marshal.WriteByte(dm, i, 0);
            Marshal.Copy(b, 0, dm, b.Length);
        }

        /// <summary>
        /// Returns the form name stored in a DEVMODE, or an empty string when the field is empty.
        /// </summary>
        private static string ReadDevModeFormName(IntPtr dm)
        {
            var sb = new StringBuilder(32);
            for (int i = 0; i < 32; i++)
            {
                // Reads one UTF-16 unit per step and stops at the first null or after 32 units, so
                // a field with no terminator still yields at most 32 characters.
                char c = (char)Marshal.ReadInt16(dm, DEVMODE_FORMNAME_OFFSET + i * 2);
                if (c == '\0') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike PatchDevModeDeviceName, no terminator is appended here. At most 31 characters (62
        /// bytes) are written after 64 bytes are zeroed, so the last two bytes stay zero and end
        /// the string.
        /// </summary>
        private static void WriteDevModeFormName(IntPtr dm, string name)
        {
            string safe = name.Length > 31 ? name.Substring(0, 31) : name;
            for (int i = 0; i < 64; i++) Marshal.WriteByte(dm, DEVMODE_FORMNAME_OFFSET + i, 0);
            byte[] b = Encoding.Unicode.GetBytes(safe);
            // Writes at the form-name offset, not at the start of the buffer.
            Marshal.Copy(b, 0, IntPtr.Add(dm, DEVMODE_FORMNAME_OFFSET), b.Length);
        }

        /// <summary>
        /// Gives the cloned printer a default DEVMODE for the requested paper. It starts from the
        /// source printer's own DEVMODE so that driver-private data stays valid. Steps: look up the
        /// paper's RawKind on the source, read the source DEVMODE, merge the form name and paper
        /// kind through DocumentProperties, rename the device to the clone, then store the result
        /// through SetPrinter levels 2 and 9 and in the clone's "Default DevMode" registry value.
        /// It returns without changes when the source cannot be opened or read.
        /// </summary>
        private static void ApplyPaperDevMode(string cloneName, string originalName,
            string paperName, double widthMm, double heightMm)
        {
            // Stays 0 when the paper name is not listed, has RawKind 0, or PrinterSettings throws.
            // A value of 0 later leaves the paper-size field untouched.
            short customKind = 0;
            try
            {
                // Paper sizes are looked up on the source printer, because the clone shares its
                // driver.
                var ps = new PrinterSettings { PrinterName = originalName };
                foreach (PaperSize p in ps.PaperSizes)
                    if (p.PaperName == paperName)
                    {
                        int rk = p.RawKind;
                        // RawKind 0 keeps customKind at 0, so the driver's current paper kind is
                        // kept.
                        if (rk == 0) break;
                        customKind = (short)rk;
                        break;
                    }
            }
            catch { }

            // Holds the final DEVMODE once it is set. The outer finally frees it after it has been
            // written to every destination.
            IntPtr dmFinal   = IntPtr.Zero;
            int    dmFinalLen = 0;

            // If the source cannot be opened, dmFinal stays zero and the method returns below.
            if (OpenPrinter(originalName, out IntPtr hSrc, IntPtr.Zero))
            {
                try
                {
                    // This first call only asks for the required buffer size.
                    int dmSize = DocumentProperties(IntPtr.Zero, hSrc, originalName, IntPtr.Zero, IntPtr.Zero, 0);
                    // A size of 84 bytes or less is treated as unusable, and nothing is applied.
                    if (dmSize > 84)
                    {
                        // Three buffers of the driver's size: the driver's current settings, an
                        // edited copy to feed back in, and the driver's validated output.
                        IntPtr dmTemplate = Marshal.AllocHGlobal(dmSize);
                        IntPtr dmMerged   = Marshal.AllocHGlobal(dmSize);
                        IntPtr dmOut      = Marshal.AllocHGlobal(dmSize);
                        try
                        {
                            // Fills the template with the source printer's current defaults.
                            if (DocumentProperties(IntPtr.Zero, hSrc, originalName, dmTemplate, IntPtr.Zero, DM_OUT_BUFFER) > 0)
                            {
                                // The short at offset 78 is the same field the merge writes
                                // together with the DM_PAPERSIZE bit, so it holds the current
                                // paper kind.
                                short dmPaperSize = Marshal.ReadInt16(dmTemplate, 78);
                                string currentForm = ReadDevModeFormName(dmTemplate);

                                // Only modify if needed — if same paper, use driver default
                                bool changePaperSize = customKind != 0 && customKind != dmPaperSize;
                                // The form comparison ignores case, so a requested name that
                                // differs only in case from the current form counts as unchanged.
                                bool changeFormName  = !string.IsNullOrEmpty(paperName) && !paperName.Equals(currentForm, StringComparison.OrdinalIgnoreCase);

                                // Example: with customKind 0 and paperName equal to the current
                                // form, the merge is skipped and the template is copied unchanged.
                                // A different form name alone is enough to take the merge branch.
                                if (changePaperSize || changeFormName)
                                {
                                    // Copies byte by byte, so the edited buffer starts with all
                                    // driver-private data intact.
                                    for (int i = 0; i < dmSize; i++) Marshal.WriteByte(dmMerged, i, Marshal.ReadByte(dmTemplate, i));
                                    // The int at offset 72 is the field mask. The bits set in it
                                    // tell the driver which fields of the input to use.
                                    uint fields = (uint)Marshal.ReadInt32(dmMerged, 72);
                                    // The form name is always written in this branch, even when
                                    // only the paper kind differs.
                                    WriteDevModeFormName(dmMerged, paperName);
                                    fields |= 0x00010000; // DM_FORMNAME
                                    // RawKind 0 and 256 leave the paper-size field and its bit as
                                    // they were. Any other kind is written in and flagged.
                                    switch (customKind)
                                    {
                                        case 0:   break;
                                        case 256: break;
                                        default:
                                            Marshal.WriteInt16(dmMerged, 78, customKind);
                                            fields |= 0x00000002; // DM_PAPERSIZE
                                            break;
                                    }
                                    // Clears two more bits of the mask before the merge, so the
                                    // driver does not take those fields from the input.
                                    fields &= ~0x00000004u;
                                    fields &= ~0x00000008u;
                                    Marshal.WriteInt32(dmMerged, 72, (int)fields);

                                    // The driver writes the merged result into dmOut. On success,
                                    // ownership moves to dmFinal and dmOut is zeroed so the
                                    // finally does not free it. On failure, dmFinal stays zero and
                                    // nothing is applied.
                                    if (DocumentProperties(IntPtr.Zero, hSrc, originalName, dmOut, dmMerged, DM_IN_BUFFER | DM_OUT_BUFFER) > 0)
                                    { dmFinal = dmOut; dmOut = IntPtr.Zero; dmFinalLen = dmSize; }
                                }
                                else
                                {
                                    // Same as driver default — copy template as-is, no DocumentPropertySheets call
                                    for (int i = 0; i < dmSize; i++) Marshal.WriteByte(dmOut, i, Marshal.ReadByte(dmTemplate, i));
                                    // Same ownership handoff as in the merge branch.
                                    dmFinal = dmOut; dmOut = IntPtr.Zero; dmFinalLen = dmSize;
                                }
                                // The device is renamed only after the buffer is final, so the
                                // DocumentProperties call above still saw the source printer's own
                                // name.
                                if (dmFinal != IntPtr.Zero) { dmFinalLen = dmSize; PatchDevModeDeviceName(dmFinal, cloneName); }
                            }
                        }
                        finally
                        {
                            // dmOut is freed only when it was not handed over to dmFinal.
                            Marshal.FreeHGlobal(dmTemplate);
                            Marshal.FreeHGlobal(dmMerged);
                            if (dmOut != IntPtr.Zero) Marshal.FreeHGlobal(dmOut);
                        }
                    }
                }
                finally { ClosePrinter(hSrc); }
            }

            // Nothing was built, so there is nothing to apply.
            if (dmFinal == IntPtr.Zero) return;

            try
            {
                // Full access is requested because changing a printer's defaults through
                // SetPrinter needs it.
                var defs = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
                if (OpenPrinterFull(cloneName, out IntPtr hc, ref defs))
                {
                    try
                    {
                        // Size probe; only n2 matters and the return value is ignored.
                        GetPrinter(hc, 2, IntPtr.Zero, 0, out uint n2);
                        if (n2 > 0)
                        {
                            // Holds the clone's current level-2 data, which is sent back with only
                            // the DEVMODE pointer changed.
                            IntPtr buf = Marshal.AllocHGlobal((int)n2);
                            try
                            {
                                if (GetPrinter(hc, 2, buf, n2, out _))
                                {
                                    // Replaces the pDevMode pointer inside the returned level-2
                                    // block. pDevMode is the eighth pointer-sized field, hence the
                                    // offset 7 * IntPtr.Size. The memory it points to still
                                    // belongs to dmFinal and outlives both SetPrinter calls.
                                    Marshal.WriteIntPtr(buf, 7 * IntPtr.Size, dmFinal);
                                    // Neither SetPrinter result is checked; the registry write
                                    // below runs either way.
                                    SetPrinter(hc, 2, buf, 0);
                                    // Sends the same DEVMODE a second time through level 9.
                                    var pi9 = new PRINTER_INFO_9 { pDevMode = dmFinal };
                                    IntPtr b9 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PRINTER_INFO_9)));
                                    // Copies the one-pointer struct into its own native buffer,
                                    // which is freed right after the call.
                                    try { Marshal.StructureToPtr(pi9, b9, false); SetPrinter(hc, 9, b9, 0); }
                                    finally { Marshal.FreeHGlobal(b9); }
                                }
                            }
                            finally { Marshal.FreeHGlobal(buf); }
                        }
                    }
                    finally { ClosePrinter(hc); }
                }
                // Also stores the raw DEVMODE bytes under the printer's registry key. This is
                // skipped quietly when the key is missing or cannot be written.
                try
                {
                    // Must be the same key path that CheckHklmPrinter looks for.
                    string key = $@"SYSTEM\CurrentControlSet\Control\Print\Printers\{cloneName}";
                    using var rk = Registry.LocalMachine.OpenSubKey(key, true);
                    // Copies exactly dmFinalLen bytes, the size the driver reported, into a binary
                    // value.
                    if (rk != null) { var b = new byte[dmFinalLen]; Marshal.Copy(dmFinal, b, 0, dmFinalLen); rk.SetValue("Default DevMode", b, RegistryValueKind.Binary); }
                }
                catch { }
            }
            finally { Marshal.FreeHGlobal(dmFinal); }
        }

        /// <summary>
        /// Recreates the receipt printer from scratch using the source printer's driver, port,
        /// print processor and data type. Returns null on success or a user-facing error message on
        /// failure; log may be null. Any existing printer with the same name is removed first, so
        /// each call replaces the printer. Order: read the source, remove the old printer, add
        /// through AddPrinter, fall back to PowerShell and then a second AddPrinter, set the paper,
        /// broadcast the change, write the browser policy.
        /// </summary>
        public static string CreateOrReuseBeldafenPrinter(string sourcePrinterName, string paperName,
            double paperWidthMm, double paperHeightMm, Action<string> log)
        {
            // Filled from the source's level-2 data; every read failure returns early, so these
            // are only used once set.
            string driver = null, port = null, printProc = null, datatype = null;
            uint srcAttributes = PRINTER_ATTRIBUTE_LOCAL;

            log?.Invoke($"A ler definições da impressora '{sourcePrinterName}'...");
            // A missing or inaccessible source printer is returned as an error that includes the
            // Win32 error code.
            if (!OpenPrinter(sourcePrinterName, out IntPtr hSrc, IntPtr.Zero))
                return $"Não foi possível aceder à impressora de origem. (Erro {Marshal.GetLastWin32Error()})";
            try
            {
                // Size probe, as in ApplyPaperDevMode; a size of zero means the spooler returned
                // nothing.
                GetPrinter(hSrc, 2, IntPtr.Zero, 0, out uint needed);
                if (needed == 0) return "GetPrinter não devolveu dados.";
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // The second call reuses needed as both the buffer size and the out value.
                    if (!GetPrinter(hSrc, 2, buf, needed, out needed))
                        return $"Falha ao ler as definições da impressora. (Erro {Marshal.GetLastWin32Error()})";
                    // The read struct has string fields, so PtrToStructure copies the strings out
                    // of the native buffer before the buffer is freed below.
                    var pi2 = (PRINTER_INFO_2_READ)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_2_READ));
                    driver        = pi2.pDriverName;
                    port          = pi2.pPortName;
                    printProc     = pi2.pPrintProcessor;
                    datatype      = pi2.pDatatype;
                    srcAttributes = pi2.Attributes;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ClosePrinter(hSrc); }

            // A printer cannot be added without both a driver and a port; the message shows what
            // was read.
            if (string.IsNullOrEmpty(driver) || string.IsNullOrEmpty(port))
                return $"Driver ou porta em branco.\nDriver: '{driver}'\nPorta: '{port}'";

            // Forces the local bit on and the hidden bit off, keeping all other bits. For example,
            // source attributes 0x60 become (0x60 | 0x40) & ~0x20 = 0x40.
            uint attributes = (srcAttributes | PRINTER_ATTRIBUTE_LOCAL) & ~PRINTER_ATTRIBUTE_HIDDEN;

            log?.Invoke("A verificar impressora existente...");
            // Removes any earlier printer with this name through PowerShell. The quoted name in
            // this and the other command strings is a literal and must match PrinterName.
            RunProcess("cmd.exe", "/c powershell -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Remove-Printer -Name 'Beldafen Recibos' -ErrorAction SilentlyContinue\"", null, true);
            // These pauses give the spooler time to finish the removal before the registry key is
            // deleted and the printer is added again.
            Thread.Sleep(600);
            try
            {
                // Deletes any leftover key, so CheckHklmPrinter below only sees a key created by
                // the new add. The false argument means a missing key is not an error.
                using var printersKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers", true);
                printersKey?.DeleteSubKeyTree(PrinterName, false);
            }
            catch { }
            Thread.Sleep(400);

            log?.Invoke("A criar impressora 'Beldafen Recibos'...");
            // Success needs both a handle from AddPrinter and the spooler's registry key. A null
            // print processor or data type falls back to WinPrint and RAW.
            if (!AddLocalPrinterPInvoke(PrinterName, driver, port, printProc ?? "WinPrint", datatype ?? "RAW", attributes) || !CheckHklmPrinter(PrinterName))
            {
                // From here on, three fallbacks are tried in turn: remove again, PowerShell
                // Add-Printer, then a final AddPrinter.
                log?.Invoke("P/Invoke falhou. A tentar PowerShell...");
                RunProcess("cmd.exe", "/c powershell -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Remove-Printer -Name 'Beldafen Recibos' -ErrorAction SilentlyContinue\"", null, true);
                Thread.Sleep(600);

                // The fallback writes the Add-Printer command to a temp script and runs it with
                // -File, which avoids nesting quotes on the command line.
                string script = Path.Combine(Path.GetTempPath(), "pq_addpr.ps1");
                try
                {
                    // EscapePs doubles single quotes for PowerShell single-quoted strings, so a
                    // driver named a'b is written as 'a''b'. This command passes no print
                    // processor, data type or attributes.
                    string ps = $"Add-Printer -Name '{EscapePs(PrinterName)}' -DriverName '{EscapePs(driver)}' -PortName '{EscapePs(port)}'";
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(script, ps, new UTF8Encoding(false));
                    RunProcess("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\"", log, true);
                }
                finally
                {
                    // The script is deleted even if running it failed.
                    try { File.Delete(script); } catch { }
                }

                // If PowerShell also left no registry key, the code deletes whatever printer can
                // still be opened by this name and adds it once more through AddPrinter.
                if (!CheckHklmPrinter(PrinterName))
                {
                    var defs = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
                    if (OpenPrinterFull(PrinterName, out IntPtr hOld, ref defs))
                    {
                        // The handle must still be closed after DeletePrinter.
                        DeletePrinter(hOld);
                        ClosePrinter(hOld);
                    }
                    else
                    {
                        RunProcess("cmd.exe", "/c powershell -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Remove-Printer -Name 'Beldafen Recibos' -ErrorAction SilentlyContinue\"", null, true);
                    }
                    // Pause for the spooler before the last attempt.
                    Thread.Sleep(800);
                    // Last attempt. If it fails, the printer still counts as registered as long as
                    // it can be opened by name.
                    if (!AddLocalPrinterPInvoke(PrinterName, driver, port, printProc ?? "WinPrint", datatype ?? "RAW", attributes))
                    {
                        if (!OpenPrinter(PrinterName, out IntPtr hCheck, IntPtr.Zero))
                            return $"Não foi possível registar a impressora.\nDriver: '{driver}'\nPorta: '{port}'";
                        ClosePrinter(hCheck);
                    }
                }
            }

            // Paper settings are applied only when a paper name was chosen; otherwise the clone
            // keeps the driver defaults.
            if (!string.IsNullOrEmpty(paperName))
            {
                log?.Invoke("A configurar tamanho de papel...");
                // The printer now exists, which ApplyPaperDevMode needs in order to open it with
                // full access.
                ApplyPaperDevMode(PrinterName, sourcePrinterName, paperName, paperWidthMm, paperHeightMm);
            }

            // Each broadcast waits at most 2 s per window and skips hung windows, so a frozen
            // window cannot stall the installer.
            SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Printers", SMTO_ABORTIFHUNG, 2000, out _);
            // A second broadcast announces that device nodes changed.
            SendMessageTimeoutInt(HWND_BROADCAST, WM_DEVICECHANGE, new IntPtr(DBT_DEVNODES_CHANGED), IntPtr.Zero, SMTO_ABORTIFHUNG, 2000, out _);
            log?.Invoke("✓ Impressora 'Beldafen Recibos' criada com sucesso.");
            // The browser policy is written only on the success path.
            SetBrowserMinimumMarginsPolicy();
            return null;
        }

        /// <summary>
        /// Writes the DWORD value 2 to PrintingPaperMarginDefault under two browser policy keys in
        /// HKLM, creating the keys if needed. A failure on one key does not stop the other.
        /// </summary>
        public static void SetBrowserMinimumMarginsPolicy()
        {
            foreach (string policyKey in new[] { @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\Microsoft\Edge" })
            {
                try
                {
                    // CreateSubKey opens the key when it already exists, so running this again
                    // overwrites the value.
                    using var key = Registry.LocalMachine.CreateSubKey(policyKey, true);
                    key?.SetValue("PrintingPaperMarginDefault", 2, RegistryValueKind.DWord);
                }
                catch { }
            }
        }

        // ─── Talão de teste ───────────────────────────────────────────────────────

        public static void PrintTestTicket(Action<string> log) => PrintTestTicket(PrinterName, log);

        /// <summary>
        /// Prints a one-page test slip to printerName through PrintDocument. Errors from printing
        /// are caught and logged, not thrown. The layout below adapts to the page's printable
        /// width.
        /// </summary>
        public static void PrintTestTicket(string printerName, Action<string> log)
        {
            log?.Invoke($"A enviar talão de teste para '{printerName}'...");
            try
            {
                // With OriginAtMargins false, drawing starts at the printable area's corner, so
                // the handler's own margin is the only offset.
                var doc = new PrintDocument
                {
                    PrinterSettings = { PrinterName = printerName },
                    DocumentName    = "BELDAFEN - Talão de Teste",
                    OriginAtMargins = false,
                };
                // The handler runs once per page. It draws everything top to bottom by advancing y
                // through the Draw helpers.
                doc.PrintPage += (s, e) =>
                {
                    Graphics g = e.Graphics;
                    // Grid-fitted antialiasing for the small monospaced text.
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    // Uses the printable width. When the driver reports 1 or less, it falls back
                    // to the full page width.
                    RectangleF area = e.PageSettings.PrintableArea;
                    float pageW  = area.Width > 1f ? area.Width : e.PageBounds.Width;
                    // The margin is 5% of the width but at least 4 units. A width of 300 gives a
                    // margin of 15 and a usable width of 270; a width of 60 gives a margin of 4
                    // and a usable width of 52.
                    float margin = Math.Max(4f, pageW * 0.05f);
                    float left   = margin;
                    float width  = pageW - margin * 2f;
                    // On very narrow output the margins are dropped. A width of 25 leaves 25 - 8 =
                    // 17, which is below 20, so the text uses all 25.
                    if (width < 20f) { left = 0f; width = pageW; }
                    float y = margin;
                    // Timestamp in day/month/year, 24-hour form. It is also one of the lines used
                    // to size the font.
                    string now = $"{DateTime.Now:dd/MM/yyyy HH:mm}";
                    // Only these lines set the font size. The longer instruction texts are wrapped
                    // by DrawWrappedLeft instead.
                    string[] lines = { "Teste de impressao", "terminal.beldafen.example", now };

                    // FitMonoFont returns a new font that this using block disposes. The bold font
                    // is one point larger and can be wider than the measured width; DrawCentered
                    // then clamps it to the left edge.
                    using (Font font = FitMonoFont(g, "Courier New", 9f, width, lines))
                    using (Font bold = new Font(font.FontFamily, font.Size + 1f, FontStyle.Bold))
                    {
                        // Each line advances by the font height plus one unit of spacing.
                        float lineH = font.GetHeight(g) + 1f;
                        float boldH = bold.GetHeight(g) + 1f;
                        DrawCentered(g, "BELDAFEN", bold, left, width, ref y, boldH);
                        DrawCentered(g, "Teste de impressao", font, left, width, ref y, lineH);
                        // Extra gaps are fractions of a line height, so they scale with the chosen
                        // font.
                        y += lineH * 0.4f;
                        DrawCentered(g, now, font, left, width, ref y, lineH);
                        DrawCentered(g, "Impressora OK", font, left, width, ref y, lineH);
                        DrawSeparator(g, left, width, ref y);
                        DrawCentered(g, "IMPRESSAO WEB", bold, left, width, ref y, boldH);
                        y += lineH * 0.3f;
                        // Long instruction text is wrapped word by word inside the usable width.
                        DrawWrappedLeft(g, "Os recibos sao impressos a partir do browser. Nas definicoes de impressao configure:", font, left, width, ref y, lineH);
                        y += lineH * 0.3f;
                        DrawWrappedLeft(g, "- Cabecalhos e rodapes: DESLIGADOS", font, left, width, ref y, lineH);
                        DrawWrappedLeft(g, "- Margens: Nenhuma", font, left, width, ref y, lineH);
                        DrawWrappedLeft(g, "- Escala: 100%", font, left, width, ref y, lineH);
                        DrawWrappedLeft(g, "- Destino: Beldafen Recibos", font, left, width, ref y, lineH);
                        DrawSeparator(g, left, width, ref y);
                        DrawCentered(g, "terminal.beldafen.example", font, left, width, ref y, lineH);
                    }
                    // Everything fits on a single page.
                    e.HasMorePages = false;
                };
                // Print raises PrintPage before it returns, so an error in the handler reaches the
                // catch below.
                doc.Print();
                log?.Invoke("✓ Talão de teste enviado para a impressora.");
            }
            catch (Exception ex) { log?.Invoke("Erro ao imprimir: " + ex.Message); }
        }

        /// <summary>
        /// Tries sizes from startSize down in 0.5-point steps while the size is above 5, and
        /// returns the first size at which every line fits maxWidth; starting at 9 that is 9, 8.5 …
        /// 5.5. If none fits, a 5-point font is returned even if it is still too wide. The caller
        /// owns and disposes the result.
        /// </summary>
        private static Font FitMonoFont(Graphics g, string family, float startSize, float maxWidth, string[] lines)
        {
            for (float size = startSize; size > 5f; size -= 0.5f)
            {
                var font = new Font(family, size, FontStyle.Regular);
                float widest = 0f;
                foreach (string line in lines)
                {
                    float w = g.MeasureString(line, font).Width;
                    if (w > widest) widest = w;
                }
                // The widest line decides the fit, so every line fits at the returned size.
                if (widest <= maxWidth) return font;
                // Rejected candidates are disposed at once, so only the returned font stays alive.
                font.Dispose();
            }
            return new Font(family, 5f, FontStyle.Regular);
        }

        /// <summary>
        /// Centres text within [left, left + width] and advances y by lineH.
        /// </summary>
        private static void DrawCentered(Graphics g, string text, Font f, float left, float width, ref float y, float lineH)
        {
            float w = g.MeasureString(text, f).Width;
            float x = left + (width - w) / 2f;
            // Text wider than the area starts at the left edge and runs off to the right. For
            // example, width 100 and text 120 give x = left - 10, which is clamped to left.
            if (x < left) x = left;
            g.DrawString(text, f, Brushes.Black, x, y);
            y += lineH;
        }

        /// <summary>
        /// Greedy word wrap: words are added while the line still fits width, then the line is
        /// drawn and a new one starts. A single word wider than width is drawn alone and not
        /// broken. Each drawn line advances y by lineH.
        /// </summary>
        private static void DrawWrappedLeft(Graphics g, string text, Font f, float left, float width, ref float y, float lineH)
        {
            // Splitting on single spaces keeps empty entries for double spaces, which then add an
            // extra space to the line.
            string[] words = text.Split(' ');
            string line = "";
            foreach (string word in words)
            {
                // The first word of a line is taken as is, so no line starts with a space.
                string candidate = line.Length == 0 ? word : line + " " + word;
                // The line.Length check stops an empty line from being drawn when the first word
                // alone is too wide.
                if (g.MeasureString(candidate, f).Width > width && line.Length > 0)
                {
                    g.DrawString(line, f, Brushes.Black, left, y);
                    y += lineH;
                    line = word;
                }
                else line = candidate;
            }
            // Draws the last partial line. An empty text draws nothing and leaves y unchanged.
            if (line.Length > 0)
            {
                g.DrawString(line, f, Brushes.Black, left, y);
                y += lineH;
            }
        }

        /// <summary>
        /// Draws a one-unit rule with 3 units of space above and 4 below, so y advances by 7 in
        /// total.
        /// </summary>
        private static void DrawSeparator(Graphics g, float left, float width, ref float y)
        {
            // The gap comes before the line, so the rule does not touch the text above it.
            y += 3f;
            using (var pen = new Pen(Color.Black, 1f))
                g.DrawLine(pen, left, y, left + width, y);
            y += 4f;
        }

        // ─── Artefactos legados ───────────────────────────────────────────────────

        // O armazenamento ClickOnce (Apps\2.0) é partilhado com outras aplicações:
        // só as pastas "beld…" da versão anterior são artefactos legados.
        private static IEnumerable<string> LegacyClickOnceDirs()
        {
            // Per-user ClickOnce application store.
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
            // Searches the whole store tree for folders whose names start with "beld". Any
            // exception during the search gives an empty result.
            try { return Directory.GetDirectories(store, "beld*", SearchOption.AllDirectories); }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Quick check for whether RemoveLegacyArtifacts has anything to do. Returns true as soon
        /// as one legacy data folder exists or one shortcut in the shortcut folders matches
        /// IsLegacyShortcut.
        /// </summary>
        public static bool HasLegacyArtifacts()
        {
            // Any stops at the first existing folder, but reading LegacyDataDirs scans the
            // ClickOnce store first.
            if (LegacyDataDirs.Any(d => Directory.Exists(d))) return true;
            // Creates the shell COM object late-bound, to read .lnk targets. When the ProgID is
            // unavailable, shell stays null and IsLegacyShortcut then only matches .url files.
            Type shellType; try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { shellType = null; }
            object shell = shellType != null ? Activator.CreateInstance(shellType) : null;
            foreach (string folder in GetShortcutFolders())
            {
                if (!Directory.Exists(folder)) continue;
                // Returns at the first match, so the remaining folders are not scanned.
                foreach (string file in EnumerateShortcuts(folder))
                    if (IsLegacyShortcut(file, shell)) return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes every shortcut that IsLegacyShortcut flags in the shortcut folders and their
        /// subfolders, then every existing legacy data folder. Each item is logged, followed by a
        /// summary. A single failure is logged and skipped.
        /// </summary>
        public static void RemoveLegacyArtifacts(Action<string> log)
        {
            log?.Invoke("─── Pesquisa de atalhos legados ───");
            int removedShortcuts = 0;
            // Same late-bound shell setup as in HasLegacyArtifacts.
            Type shellType; try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { shellType = null; }
            object shell = shellType != null ? Activator.CreateInstance(shellType) : null;
            foreach (string folder in GetShortcutFolders())
            {
                if (!Directory.Exists(folder)) { log?.Invoke("  [pasta não existe] " + folder); continue; }
                log?.Invoke("  Pasta: " + folder);
                int inFolder = 0;
                foreach (string file in EnumerateShortcuts(folder))
                {
                    // Files that do not match are skipped silently; only folders without any match
                    // get a log line.
                    if (!IsLegacyShortcut(file, shell)) continue;
                    try
                    {
                        // Clears read-only and similar attributes first, because File.Delete fails
                        // on read-only files.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        log?.Invoke("    ✓ Eliminado: " + file);
                        removedShortcuts++;
                        inFolder++;
                    }
                    catch (Exception ex) { log?.Invoke($"    ✗ Falhou ({Path.GetFileName(file)}): {ex.Message}"); }
                }
                if (inFolder == 0) log?.Invoke("    (sem atalhos legados nesta pasta)");
            }

            log?.Invoke("─── Pastas de dados legadas ───");
            int removedDirs = 0;
            // Longest paths first, so a nested ClickOnce match is removed before any folder that
            // contains it. A folder already removed with its parent is logged as not existing.
            foreach (string dir in LegacyDataDirs.OrderByDescending(d => d.Length))
            {
                if (!Directory.Exists(dir)) { log?.Invoke("  [não existe] " + dir); continue; }
                try
                {
                    Directory.Delete(dir, true);
                    log?.Invoke("  ✓ Eliminada: " + dir);
                    removedDirs++;
                }
                catch (Exception ex)
                {
                    log?.Invoke("  ✗ Falhou: " + dir);
                    log?.Invoke("    " + ex.Message);
                }
            }

            log?.Invoke("─── Resumo ───");
            // The folder count is reported only when it is above zero.
            log?.Invoke(removedShortcuts == 0 ? "  Nenhum atalho legado encontrado." : $"  ✓ {removedShortcuts} atalho(s) eliminado(s).");
            if (removedDirs > 0) log?.Invoke($"  ✓ {removedDirs} pasta(s) de dados eliminada(s).");
        }

        // ─── Atalhos web ──────────────────────────────────────────────────────────

        public static void CreateWebShortcuts(Action<string> log)
        {
            // Extracts each icon from the embedded resources into the install folder. Then it
            // writes one .url file per shortcut to the current user's desktop and to the all-users
            // Start menu Programs folder, replacing files with the same name.
            log?.Invoke("A criar atalhos web...");
            // Icons live in the install folder, where RemoveWebShortcutsForUninstall later deletes
            // them.
            string iconDir = BeldafenInstallDir;
            // A failure here is ignored; the icon writes below then fail one by one, and the
            // shortcuts are written without icons.
            try { Directory.CreateDirectory(iconDir); } catch { }

            // Only the icon column is needed in this pass.
            foreach (var (_, _, icon) in WebShortcuts)
            {
                string icoPath = Path.Combine(iconDir, icon);
                try
                {
                    // Resource names are the assembly's resources namespace plus the icon file
                    // name. A missing resource leaves no icon file.
                    using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstaladorBeldafen.resources." + icon);
                    if (res == null) continue;
                    // FileMode.Create replaces an older icon file.
                    using var fs = new FileStream(icoPath, FileMode.Create, FileAccess.Write);
                    res.CopyTo(fs);
                }
                catch { }
            }

            // Per-user desktop.
            string desktop     = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // All-users Start menu Programs folder.
            string publicStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
            try { Directory.CreateDirectory(publicStart); } catch { }

            foreach (var (name, url, icon) in WebShortcuts)
            {
                string icoPath = Path.Combine(iconDir, icon);
                foreach (string dir in new[] { desktop, publicStart })
                {
                    // Skips a special folder that resolved to an empty path.
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    string urlFile = Path.Combine(dir, name + ".url");
                    try
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("[InternetShortcut]");
                        sb.AppendLine("URL=" + url);
                        // IconFile is written only when the icon was actually extracted.
                        if (File.Exists(icoPath))
                        {
                            sb.AppendLine("IconFile=" + icoPath);
                            sb.AppendLine("IconIndex=0");
                        }
                        // .url files are INI text with an [InternetShortcut] section holding the
                        // URL and optional icon.
                        File.WriteAllText(urlFile, sb.ToString(), Encoding.UTF8);
                    }
                    catch (Exception ex) { log?.Invoke($"  Aviso ({name}): {ex.Message}"); }
                }
                // Logged after both targets were tried, whether or not the writes succeeded.
                log?.Invoke("  Criado: " + name);
            }
            // Tells the shell to refresh; RemoveWebShortcutsForUninstall makes the same call.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            // The count reported is the table length.
            log?.Invoke($"✓ {WebShortcuts.Length} atalho(s) criado(s) no Ambiente de Trabalho e Menu Iniciar.");
        }

        /// <summary>
        /// Decides whether a shortcut belongs to this or an older install. A .url file matches by
        /// its file name against WebShortcuts or by a known URL fragment in its text. A .lnk file
        /// needs the shell object and matches by a fragment in its target or arguments, a target
        /// inside the product's Program Files folder, a listed legacy name, or, when it has no
        /// target, a fragment found in its raw bytes. Any read error gives false.
        /// </summary>
        private static bool IsLegacyShortcut(string filePath, dynamic shell)
        {
            try
            {
                // The file extension chooses the branch; other file types never match.
                if (filePath.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                {
                    string nameNoExt = Path.GetFileNameWithoutExtension(filePath);
                    // A file named after a current shortcut counts, whatever it points to.
                    if (WebShortcuts.Any(s => string.Equals(s.Name, nameNoExt, StringComparison.OrdinalIgnoreCase))) return true;
                    // The whole file is read as text; .url files are small INI files.
                    string content = File.ReadAllText(filePath);
                    // Substring match, so a fragment also matches any longer URL that contains it.
                    return LegacyUrls.Concat(BeldafenWebUrls).Any(u => content.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Without the shell object, .lnk files cannot be inspected and are never matched.
                if (filePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && shell != null)
                {
                    // CreateShortcut on an existing path loads that shortcut and does not change
                    // the file.
                    dynamic lnk = shell.CreateShortcut(filePath);
                    // Late-bound values may be null; they are turned into trimmed strings before
                    // searching.
                    string target    = (lnk.TargetPath ?? "").ToString().Trim();
                    string arguments = (lnk.Arguments ?? "").ToString().Trim();

                    // The target and the arguments are each checked against every fragment.
                    if (LegacyUrls.Concat(BeldafenWebUrls).Any(u =>
                            target.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            arguments.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;

                    // The target only has to contain either Program Files folder segment; the
                    // drive letter does not matter.
                    if (!string.IsNullOrEmpty(target) &&
                        (target.IndexOf(@"\Program Files\Beldafen\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         target.IndexOf(@"\Program Files (x86)\Beldafen\", StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;

                    // Name check for known legacy shortcut names, regardless of target.
                    string lnkName = Path.GetFileNameWithoutExtension(filePath);
                    if (LegacyLnkShortcutNames.Any(n => string.Equals(n, lnkName, StringComparison.OrdinalIgnoreCase)))
                        return true;

                    // With no file target, the URL can only appear inside the binary file.
                    if (string.IsNullOrEmpty(target))
                    {
                        // The whole file is decoded as UTF-16 text and searched.
                        string raw = Encoding.Unicode.GetString(File.ReadAllBytes(filePath));
                        if (LegacyUrls.Concat(BeldafenWebUrls).Any(u => raw.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Breadth-first walk from root. For each directory it yields the .lnk files, then the .url
        /// files, before visiting subdirectories. A directory that cannot be listed is skipped
        /// silently, so an access error never ends the walk. Each directory's files are listed in
        /// full before they are yielded, so deleting yielded files does not disturb the walk.
        /// </summary>
        private static IEnumerable<string> EnumerateShortcuts(string root)
        {
            // A queue instead of recursion keeps the walk lazy and avoids deep call stacks.
            var queue = new Queue<string>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                string dir = queue.Dequeue();
                string[] files;
                // Two separate GetFiles calls, because each call takes a single pattern.
                try { files = Directory.GetFiles(dir, "*.lnk"); } catch { files = new string[0]; }
                foreach (string f in files) yield return f;
                try { files = Directory.GetFiles(dir, "*.url"); } catch { files = new string[0]; }
                foreach (string f in files) yield return f;
                string[] subDirs;
                // Subfolders are queued after this folder's files are yielded.
                try { subDirs = Directory.GetDirectories(dir); } catch { subDirs = new string[0]; }
                foreach (string sub in subDirs) queue.Enqueue(sub);
            }
        }

        /// <summary>
        /// Yields the folders scanned for shortcuts: the desktop, the profile's Desktop folder when
        /// it differs, the all-users desktop and both Start menus. Paths are yielded even if they
        /// do not exist; callers check.
        /// </summary>
        private static IEnumerable<string> GetShortcutFolders()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            yield return desktop;
            // With a redirected desktop, the profile's own Desktop folder can still hold old
            // shortcuts.
            string profileDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
            if (Directory.Exists(profileDesktop) &&
                !string.Equals(NormalizePath(profileDesktop), NormalizePath(desktop), StringComparison.OrdinalIgnoreCase))
                yield return profileDesktop;
            // Start menu roots are walked with all their subfolders by EnumerateShortcuts.
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        }

        // ─── Serviços de transportes ──────────────────────────────────────────────

        public static List<TransportServiceInfo> GetTransportServices(TransportManifest manifest)
        {
            // BELDAFEN_DOWNLOADS_URL aponta os downloads diretos para outro servidor.
            string downloads = Environment.GetEnvironmentVariable("BELDAFEN_DOWNLOADS_URL") ?? "https://downloads_hetzner.beldafen.example/AutoInstalador/";
            var list = new List<TransportServiceInfo>
            {
                new TransportServiceInfo
                {
                    // ComingSoon entries are always unavailable, whatever their URLs or manifest
                    // entries.
                    Name = "Guimabus", ServiceName = "BeldafenGuimabus", DisplayName = "BELDAFEN Guimabus",
                    LogoResource = "InstaladorBeldafen.resources.guimabus.png", IsDirectoryBased = false,
                    X86Exe = "XI.Shop.HelperService.exe", X64Exe = "XI.Shop.HelperService.exe",
                    DirectoryName = "guimabus", ComingSoon = true,
                },
                new TransportServiceInfo
                {
                    Name = "Mobiave", ServiceName = "BeldafenMobiave", DisplayName = "BELDAFEN Mobiave",
                    LogoResource = "InstaladorBeldafen.resources.mobiave.png", IsDirectoryBased = false,
                    X86Exe = "XI.Shop.HelperService.exe", X64Exe = "XI.Shop.HelperService.exe",
                    DirectoryName = "mobiave",
                    DirectDownloadUrlX86 = downloads + "XI.Shop.MobiaveX86.zip",
                    DirectDownloadUrlX64 = downloads + "XI.Shop.MobiaveX64.zip",
                },
                new TransportServiceInfo
                {
                    Name = "MobiViseu DãoLafões", ServiceName = "BeldafenVDL", DisplayName = "BELDAFEN MobiViseu DãoLafões",
                    LogoResource = "InstaladorBeldafen.resources.vdl.png", IsDirectoryBased = false,
                    X86Exe = "XI.Shop.HelperService.exe", X64Exe = "XI.Shop.HelperService.exe",
                    DirectoryName = "vdl", ComingSoon = true,
                },
                new TransportServiceInfo
                {
                    Name = "MobiCovilhã", ServiceName = "BeldafenMobicovilha", DisplayName = "BELDAFEN MobiCovilhã",
                    LogoResource = "InstaladorBeldafen.resources.mobicovilha.png", IsDirectoryBased = false,
                    X86Exe = "XI.Shop.HelperService.exe", X64Exe = "XI.Shop.HelperService.exe",
                    DirectoryName = "mobicovilha", ComingSoon = true,
                },
                new TransportServiceInfo
                {
                    Name = "AzoresBus", ServiceName = "BeldafenAzoresBus", DisplayName = "BELDAFEN AzoresBus",
                    LogoResource = "InstaladorBeldafen.resources.mobiazores.png", IsDirectoryBased = false,
                    X86Exe = "XI.Shop.AZORESX86.exe", X64Exe = "XI.Shop.AZORESX64.exe",
                    DirectoryName = "mobiazores",
                    DirectDownloadUrlX86 = downloads + "XI.Shop.AZORESX86.zip",
                    DirectDownloadUrlX64 = downloads + "XI.Shop.AZORESX64.zip",
                },
                new TransportServiceInfo
                {
                    Name = "Busway", ServiceName = "BeldafenBusWay", DisplayName = "BELDAFEN BusWay",
                    LogoResource = "InstaladorBeldafen.resources.busway.png", IsDirectoryBased = true,
                    DirectoryName = "busway", MainExe = "WorkerBusWayService.exe",
                    DirectDownloadUrl = downloads + "BusWay.zip",
                    LegacyMsiNames = new[] { "BeldafenBusWay" },
                    LegacyServiceNames = new[] { "Beldafen BusWay" },
                },
                new TransportServiceInfo
                {
                    Name = "Transdev", ServiceName = "BeldafenTransdev", DisplayName = "BELDAFEN Transdev",
                    LogoResource = "InstaladorBeldafen.resources.transdev.jpg", IsDirectoryBased = true,
                    DirectoryName = "transdev",
                    Bundle = new[]
                    {
                        new TransportServiceInfo
                        {
                            // Bundle parts have their own service names, folders and main exes;
                            // the parent's availability depends on every part.
                            Name = "Transdev V1", ServiceName = "BeldafenTransdev", DisplayName = "BELDAFEN Transdev",
                            LogoResource = "InstaladorBeldafen.resources.transdev.jpg", IsDirectoryBased = true,
                            DirectoryName = "transdev", MainExe = "WorkerAmiService.exe",
                            DirectDownloadUrl = downloads + "AmiV1.zip",
                            LegacyMsiNames = new[] { "BeldafenTransdev" },
                        },
                        new TransportServiceInfo
                        {
                            Name = "Transdev V2", ServiceName = "BeldafenAmiTransdev", DisplayName = "BeldafenAmiTransdev",
                            LogoResource = "InstaladorBeldafen.resources.transdev.jpg", IsDirectoryBased = true,
                            DirectoryName = "transdevv2", MainExe = "Beldafen.API.WorkerServiceAMITransdev.exe",
                            DirectDownloadUrl = downloads + "AmiTransdevV2.zip",
                            LegacyMsiNames = new[] { "BeldafenAmiTransdev" },
                        },
                    },
                },
                new TransportServiceInfo
                {
                    Name = "TML", ServiceName = "BeldafenTML", DisplayName = "BELDAFEN TML",
                    LogoResource = "InstaladorBeldafen.resources.tml.png", IsDirectoryBased = true,
                    DirectoryName = "tml", MainExe = "Beldafen.API.WorkerTMLService.exe",
                    DirectDownloadUrl = downloads + "TML.zip",
                    LegacyMsiNames = new[] { "BeldafenTML" },
                    LegacyServiceNames = new[] { "Beldafen TML" },
                },
            };

            // manifest may be null; then only direct URLs can make an entry available.
            var manifestServices = manifest?.Services;
            foreach (TransportServiceInfo svc in list)
            {
                // Checks run in order: ComingSoon, then bundle, then a direct URL from
                // ResolveDirectDownloadUrl, then a manifest entry keyed by DirectoryName with a
                // non-empty Url.
                if (svc.ComingSoon)
                {
                    svc.Available = false;
                }
                else if (svc.Bundle != null && svc.Bundle.Length != 0)
                {
                    // Starts as true and turns false if any part lacks a direct URL; a bundle
                    // never falls back to the manifest.
                    svc.Available = true;
                    // Every part is checked even after one fails; the result is the same either
                    // way.
                    foreach (TransportServiceInfo part in svc.Bundle)
                        if (string.IsNullOrEmpty(part.ResolveDirectDownloadUrl())) svc.Available = false;
                }
                else if (!string.IsNullOrEmpty(svc.ResolveDirectDownloadUrl()))
                {
                    // A direct URL wins over the manifest, and DownloadInfo is left as it was.
                    svc.Available = true;
                }
                else if (manifestServices != null && manifestServices.TryGetValue(svc.DirectoryName, out ManifestService info)
                         && info != null && !string.IsNullOrEmpty(info.Url))
                {
                    // Only the manifest path sets DownloadInfo.
                    svc.DownloadInfo = info;
                    svc.Available = true;
                }
                else
                {
                    // Neither a direct URL nor a usable manifest entry.
                    svc.Available = false;
                }
            }
            return list;
        }

        /// <summary>
        /// Installs one service from files already on disk under transportDir. Steps: a .NET 8
        /// check for directory-based entries, removal of older services and installers, creation
        /// and emptying of the target folder under BeldafenTransportDir, the file copy, then sc
        /// create and sc start. Problems in the runtime and cleanup steps are logged and skipped.
        /// Failing to create the folder, copy the files, or create or start the service throws to
        /// the caller.
        /// </summary>
        public static void InstallTransportService(TransportServiceInfo svc, string transportDir, string netframeDir, Action<string> log)
        {
            // Local helper, so every log call tolerates a null callback.
            void L(string msg) => log?.Invoke(msg);

            // Only directory-based services are checked for the .NET 8 runtime.
            if (svc.IsDirectoryBased)
            {
                L("  [1/7] Verificar .NET 8.0...");
                try
                {
                    // If the runtime check itself throws, the error is logged and the install
                    // continues.
                    if (!IsDotNet8Installed())
                    {
                        L("  .NET 8.0 não encontrado. A instalar...");
                        L($"  netframe dir: {netframeDir}  existe={Directory.Exists(netframeDir)}");
                        InstallDotNet8(netframeDir, log);
                    }
                    else L("  .NET 8.0 ✓ (já instalado)");
                }
                catch (Exception ex) { L("  AVISO .NET: " + ex.Message); }
            }

            // The whole cleanup step shares one catch, so the first exception skips the remaining
            // removals.
            L("  [2/7] Verificar serviços anteriores...");
            try
            {
                // Removes MSI-installed predecessors by their uninstall display name.
                if (svc.LegacyMsiNames != null)
                    foreach (string msiName in svc.LegacyMsiNames)
                        UninstallLegacyMsiIfPresent(msiName, log);

                // File-based and directory-based entries look for older services in different
                // ways.
                if (!svc.IsDirectoryBased)
                {
                    // For file-based entries, every service whose name starts with "XI.Shop." is
                    // removed, not only this entry's own.
                    foreach (string legacy in FindServicesByPrefix("XI.Shop."))
                    {
                        L("  Legado encontrado: " + legacy + " — a remover...");
                        StopAndDeleteService(legacy, log);
                    }
                }
                else if (!string.IsNullOrEmpty(svc.MainExe))
                {
                    // A directory-based service may also exist under its exe's name; MainExe
                    // "Worker.exe" checks for a service named "Worker".
                    string exeName = Path.GetFileNameWithoutExtension(svc.MainExe);
                    L("  A verificar serviço pelo nome do exe: " + exeName);
                    if (ServiceExists(exeName))
                    {
                        L("  Legado encontrado: " + exeName + " — a remover...");
                        StopAndDeleteService(exeName, log);
                    }
                }

                // Removes services that still run under older names.
                if (svc.LegacyServiceNames != null)
                    foreach (string oldName in svc.LegacyServiceNames)
                        if (ServiceExists(oldName))
                        {
                            L("  Serviço com nome antigo encontrado: " + oldName + " — a remover...");
                            StopAndDeleteService(oldName, log);
                        }

                L("  A parar/remover " + svc.ServiceName + " se existir...");
                // The entry's own service is removed last, so sc create below never meets an
                // existing name. StopAndDeleteService does nothing if the service is absent.
                StopAndDeleteService(svc.ServiceName, log);
            }
            catch (Exception ex) { L("  AVISO limpeza: " + ex.Message); }

            L("  [3/7] Criar diretoria de instalação...");
            // The same path that UninstallTransportService deletes.
            string destDir = Path.Combine(BeldafenTransportDir, svc.DirectoryName);
            L("  Destino: " + destDir);
            try
            {
                // CreateDirectory succeeds silently when the folder already exists.
                Directory.CreateDirectory(destDir);
                L("  Diretoria criada ✓");
            }
            catch (Exception ex)
            {
                L("  ERRO criar dir: " + ex.Message);
                // Rethrows so the caller sees the install fail.
                throw;
            }

            L("  [4/7] Copiar ficheiros...");
            try
            {
                // The folder always exists by now; the check only guards the cleanup.
                if (Directory.Exists(destDir))
                {
                    // Empties the folder except a top-level Logs subfolder. Loose files, including
                    // top-level logs, are deleted. An error such as a locked file is logged, and
                    // the copy goes ahead over what remains.
                    foreach (string f in Directory.GetFiles(destDir)) File.Delete(f);
                    foreach (string d in Directory.GetDirectories(destDir))
                        if (!Path.GetFileName(d).Equals("Logs", StringComparison.OrdinalIgnoreCase))
                            Directory.Delete(d, true);
                    L("  Versão anterior limpa ✓");
                }
            }
            catch (Exception ex) { L("  AVISO limpeza da versão anterior: " + ex.Message); }

            // Assigned on every path below that does not throw.
            string exePath;
            if (svc.IsDirectoryBased)
            {
                // The source is transportDir\DirectoryName. CopyDirectory overwrites files and
                // skips .log files and Logs folders.
                string srcDir = Path.Combine(transportDir, svc.DirectoryName);
                L($"  Fonte: {srcDir}  existe={Directory.Exists(srcDir)}");
                try
                {
                    // A missing source folder makes this throw, which stops the install.
                    CopyDirectory(srcDir, destDir, log);
                    L("  Ficheiros copiados ✓");
                }
                catch (Exception ex)
                {
                    L("  ERRO copiar dir: " + ex.Message);
                    throw;
                }
                // A null MainExe gives the folder path itself, which fails the File.Exists check
                // and starts the search below.
                exePath = Path.Combine(destDir, svc.MainExe ?? "");
                if (!File.Exists(exePath))
                {
                    string[] exes = Directory.GetFiles(destDir, "*.exe", SearchOption.AllDirectories);
                    // Fallback order: the first exe whose name starts with Worker, then the first
                    // exe anywhere, then the original path when the folder has no exe at all.
                    exePath = exes.FirstOrDefault(f => Path.GetFileName(f).StartsWith("Worker", StringComparison.OrdinalIgnoreCase))
                              ?? exes.FirstOrDefault()
                              ?? exePath;
                }
            }
            else
            {
                // The exe is chosen by operating-system bitness, not process bitness: X64Exe on
                // 64-bit Windows.
                bool is64 = Environment.Is64BitOperatingSystem;
                string exeName = is64 ? svc.X64Exe : svc.X86Exe;
                string srcExe  = Path.Combine(transportDir, svc.DirectoryName, exeName);
                L($"  Fonte: {srcExe}  existe={File.Exists(srcExe)}");
                if (!File.Exists(srcExe))
                {
                    // Falls back to the other architecture's exe. If both are missing, the install
                    // stops with FileNotFoundException.
                    string altName = is64 ? svc.X86Exe : svc.X64Exe;
                    string altExe  = Path.Combine(transportDir, svc.DirectoryName, altName);
                    L($"  Fallback: {altExe}  existe={File.Exists(altExe)}");
                    if (File.Exists(altExe))
                    {
                        exeName = altName;
                        srcExe  = altExe;
                    }
                    else
                    {
                        L("  ERRO: exe não encontrado em " + srcExe + " nem em " + altExe);
                        // The message names only the first path tried; the log line above names
                        // both.
                        throw new FileNotFoundException("Executável não encontrado: " + srcExe);
                    }
                }
                try
                {
                    // The exe keeps its file name in the target folder.
                    string destExe = Path.Combine(destDir, exeName);
                    // Overwrites any existing copy; file-based services copy only this single exe.
                    File.Copy(srcExe, destExe, true);
                    exePath = destExe;
                    L("  Copiado: " + exeName + " → " + destExe + " ✓");
                }
                catch (Exception ex)
                {
                    L("  ERRO copiar exe: " + ex.Message);
                    throw;
                }
            }

            L("  [5/6] Registar serviço Windows...");
            L("  binPath: " + exePath);
            // sc needs a space after each "name=". The binPath value is wrapped in escaped quotes
            // so paths with spaces work: for service Svc the arguments become create "Svc"
            // binPath= "\"C:\Program Files\...\x.exe\"" start= auto displayname= "...". Auto start
            // makes the service start with Windows.
            var (createCode, _, createErr) = RunProcess("sc.exe",
                $"create \"{svc.ServiceName}\" binPath= \"\\\"{exePath}\\\"\" start= auto displayname= \"{svc.DisplayName}\"", log, true);
            L(createCode == 0 ? "  sc create ✓" : $"  sc create falhou ({createCode}): {createErr?.Trim()}");
            // A failed create stops the install before a start is tried.
            if (createCode != 0) throw new InvalidOperationException($"sc create falhou ({createCode})");

            L("  [6/6] Iniciar serviço...");
            // Starts the service now instead of waiting for the next boot.
            var (startCode, _, startErr) = RunProcess("sc.exe", $"start \"{svc.ServiceName}\"", log, true);
            L(startCode == 0 ? "  sc start ✓" : $"  sc start falhou ({startCode}): {startErr?.Trim()}");
            // A service that fails to start still stays registered; only the exception reports the
            // failure.
            if (startCode != 0) throw new InvalidOperationException($"sc start falhou ({startCode})");

            L("✓ " + svc.DisplayName + " instalado com sucesso.");
        }

        /// <summary>
        /// Searches the Uninstall keys in both the 64-bit and 32-bit registry views for an entry
        /// whose DisplayName equals displayName, ignoring case. When the entry's key is a braced
        /// product code, it is uninstalled silently with msiexec; other entries are only logged.
        /// Errors in one view are logged, and the other view is still searched.
        /// </summary>
        public static void UninstallLegacyMsiIfPresent(string displayName, Action<string> log)
        {
            void L(string msg) => log?.Invoke(msg);

            // Both views are checked because the predecessor may have been installed as a 32-bit
            // or 64-bit package.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall == null) continue;
                    // Every matching entry is handled, so duplicates under different product codes
                    // are each removed.
                    foreach (string sub in uninstall.GetSubKeyNames())
                    {
                        using var entry = uninstall.OpenSubKey(sub);
                        string name = entry?.GetValue("DisplayName") as string;
                        // Entries without a DisplayName are skipped.
                        if (string.IsNullOrEmpty(name) || !string.Equals(name, displayName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Only braced key names are passed to msiexec /x; other uninstallers are
                        // left alone.
                        if (sub.StartsWith("{") && sub.EndsWith("}"))
                        {
                            L("  Instalador antigo detetado: " + name + " (" + sub + ") — a desinstalar...");
                            // /qn runs without any UI and /norestart prevents a reboot.
                            var (code, _, err) = RunProcess("msiexec.exe", $"/x \"{sub}\" /qn /norestart", log, true);
                            // Exit codes 0, 3010 and 1605 are all logged as removed. Any other
                            // code is logged as a warning and the install carries on.
                            if (code == 0 || code == 3010 || code == 1605)
                                L($"  Instalador antigo removido ✓ (msiexec {code})");
                            else
                                L($"  AVISO: desinstalação de {name} devolveu {code}: {err?.Trim()}");
                        }
                        else
                        {
                            // Non-MSI entries are reported but not removed.
                            L("  AVISO: " + name + " encontrado mas não é MSI (" + sub + ") — ignorado.");
                        }
                    }
                }
                catch (Exception ex) { L("  AVISO ao procurar instalador antigo (" + displayName + "): " + ex.Message); }
            }
        }

        /// <summary>
        /// Stops the service, waits for it to stop, deletes it, then waits for the deletion. Does
        /// nothing when the service does not exist. It never throws or reports failure, so callers
        /// cannot assume the service is gone.
        /// </summary>
        private static void StopAndDeleteService(string serviceName, Action<string> log)
        {
            // Uses the same sc query check as the polling below.
            if (!ServiceExists(serviceName)) return;
            log?.Invoke("  A parar serviço anterior (" + serviceName + ")...");
            // The stop result is ignored; the polling below decides when to move on.
            RunProcess("sc.exe", $"stop \"{serviceName}\"", log, true);
            // Polls sc query up to 40 times at 500 ms intervals, 20 s at most, while the state
            // text contains RUNNING or STOP_PENDING.
            for (int i = 0; i < 40; i++)
            {
                string state = RunProcess("sc.exe", $"query \"{serviceName}\"", null, true).Stdout;
                // Empty output ends the wait, for example when sc could not be started.
                if (string.IsNullOrEmpty(state)) break;
                // Any other state, such as STOPPED, ends the wait at once.
                if (state.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) < 0 &&
                    state.IndexOf("STOP_PENDING", StringComparison.OrdinalIgnoreCase) < 0) break;
                Thread.Sleep(500);
            }
            // Delete is attempted even if the service never reported stopped.
            RunProcess("sc.exe", $"delete \"{serviceName}\"", log, true);
            // The service can stay listed for a while after sc delete; this waits up to 20 × 500
            // ms = 10 s for the query to stop finding it.
            for (int i = 0; i < 20; i++)
            {
                if (!ServiceExists(serviceName)) break;
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Any non-zero exit from sc query, including -1 when sc cannot be started, counts as not
        /// existing.
        /// </summary>
        private static bool ServiceExists(string serviceName)
            => RunProcess("sc.exe", $"query \"{serviceName}\"", null, true).ExitCode == 0;

        /// <summary>
        /// Lists services whose names start with namePrefix, ignoring case, by parsing the
        /// SERVICE_NAME lines of sc query output. An sc failure or an exception gives an empty
        /// list.
        /// </summary>
        private static List<string> FindServicesByPrefix(string namePrefix)
        {
            var found = new List<string>();
            try
            {
                // type= all and state= all make sc list stopped services as well as running ones.
                var (code, stdout, _) = RunProcess("sc.exe", "query type= all state= all", null, true);
                if (code != 0 || string.IsNullOrEmpty(stdout)) return found;
                // Splits on \n and then trims, which also removes the \r of CRLF output.
                foreach (string rawLine in stdout.Split('\n'))
                {
                    string line = rawLine.Trim();
                    if (!line.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase)) continue;
                    // The name is the rest of the line after the label, trimmed.
                    string name = line.Substring("SERVICE_NAME:".Length).Trim();
                    if (name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase)) found.Add(name);
                }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Copies src into dst recursively, overwriting existing files. .log files and any folder
        /// named Logs are skipped at every depth, so logs are neither copied in nor overwritten.
        /// The log parameter is only passed down.
        /// </summary>
        private static void CopyDirectory(string src, string dst, Action<string> log)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
            {
                // Extension check ignores case.
                if (Path.GetExtension(f).Equals(".log", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            }
            foreach (string d in Directory.GetDirectories(src))
            {
                string name = Path.GetFileName(d);
                // Only the folder name is compared, so a Logs folder is skipped at any depth.
                if (name.Equals("Logs", StringComparison.OrdinalIgnoreCase)) continue;
                CopyDirectory(d, Path.Combine(dst, name), log);
            }
        }

        // ─── .NET 8.0 ────────────────────────────────────────────────────────────

        public static bool IsDotNet8Installed()
        {
            // Any failure counts as not installed.
            try
            {
                // If dotnet is not on PATH, RunProcess returns -1 and an empty string, so the
                // check is false.
                var (code, output, _) = RunProcess("dotnet", "--list-runtimes", null, captureOutput: true);
                // Matches any 8.x shared runtime line, such as "Microsoft.NETCore.App 8.0.5
                // [path]".
                return code == 0 && output.Contains("Microsoft.NETCore.App 8.");
            }
            catch { return false; }
        }

        /// <summary>
        /// Installs only from netframeDir\DotNet8.0X86. A missing folder is logged and nothing is
        /// installed. The final log gives the number of installers started, not whether they
        /// succeeded.
        /// </summary>
        public static void InstallDotNet8(string netframeDir, Action<string> log)
        {
            // The x86 subfolder is used whatever the OS bitness.
            string dotnetDir = Path.Combine(netframeDir, "DotNet8.0X86");
            // Returns without error, so the caller goes on to the service install.
            if (!Directory.Exists(dotnetDir)) { log?.Invoke("  Aviso: pasta DotNet8.0X86 não encontrada em netframe/."); return; }
            int count = InstallDotNet8FromDir(dotnetDir, log);
            log?.Invoke($"  ✓ .NET 8.0 instalado ({count} pacote(s)).");
        }

        /// <summary>
        /// Runs up to four installers quietly and in a fixed order: the Visual C++ redistributable,
        /// the base runtime, then the ASP.NET Core and desktop runtimes. Each one is skipped when
        /// its file is missing.
        /// </summary>
        private static int InstallDotNet8FromDir(string dir, Action<string> log)
        {
            int count = 0;
            // Fixed file name; the runtimes below are found by pattern instead.
            string vcRedist = Path.Combine(dir, "VC_redist.x86.exe");
            if (File.Exists(vcRedist)) { log?.Invoke("  [1/4] A instalar Visual C++ Redistributable..."); RunProcess(vcRedist, "/install /quiet /norestart", log, true); count++; }
            // Takes the first file that matches. With several versions present, which one comes
            // first depends on GetFiles order.
            string dotnetRuntime = Directory.GetFiles(dir, "dotnet-runtime-*.exe").FirstOrDefault();
            if (dotnetRuntime != null) { log?.Invoke("  [2/4] A instalar .NET Runtime 8.0..."); RunProcess(dotnetRuntime, "/install /quiet /norestart", log, true); count++; }
            string aspnetRuntime = Directory.GetFiles(dir, "aspnetcore-runtime-*.exe").FirstOrDefault();
            if (aspnetRuntime != null) { log?.Invoke("  [3/4] A instalar ASP.NET Core Runtime 8.0..."); RunProcess(aspnetRuntime, "/install /quiet /norestart", log, true); count++; }
            string desktopRuntime = Directory.GetFiles(dir, "windowsdesktop-runtime-*.exe").FirstOrDefault();
            if (desktopRuntime != null) { log?.Invoke("  [4/4] A instalar .NET Desktop Runtime 8.0..."); RunProcess(desktopRuntime, "/install /quiet /norestart", log, true); count++; }
            // Count of installers run, from 0 to 4; their exit codes are not checked.
            return count;
        }

        // ─── Driver LoGO ──────────────────────────────────────────────────────────

        public static void InstallLogoDriver(string leitorPassesDir, Action<string> log)
        {
            // Chooses the installer by OS bitness.
            bool is64 = Environment.Is64BitOperatingSystem;
            // The two exe names are expected directly in leitorPassesDir.
            string exe = Path.Combine(leitorPassesDir, is64 ? "DriverInstaller64.exe" : "DriverInstaller.exe");
            if (!File.Exists(exe)) { log?.Invoke("  Aviso: instalador do driver LoGO não encontrado."); return; }
            // Output is not captured, so a non-zero exit is logged by RunProcess; the success line
            // below follows either way.
            RunProcess(exe, "/q", log, true);
            log?.Invoke("✓ Driver Leitor de Passes instalado.");
        }

        // ─── Browser default ──────────────────────────────────────────────────────

        public static (string BrowserName, bool IsLegacyEdge) DetectDefaultBrowser()
        {
            try
            {
                // Reads the per-user http association; a missing key gives an empty ProgId.
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
                // A missing key or value gives an empty string rather than null.
                string progId = key?.GetValue("ProgId")?.ToString() ?? "";
                // Checks run in this order and the first hit wins. ProgIds starting with "AppX",
                // and the IE.* or IEXPLORE ones, are the only cases flagged true.
                if (progId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase))
                    return ("Microsoft Edge (versão legada)", true);
                // Any "IE." prefix matches, so the exact "IE.HTTP" test is already covered by it.
                if (progId.Equals("IE.HTTP", StringComparison.OrdinalIgnoreCase) || progId.StartsWith("IE.", StringComparison.OrdinalIgnoreCase) || progId.IndexOf("IEXPLORE", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ("Internet Explorer", true);
                // These tests are case-insensitive substring matches.
                if (progId.IndexOf("Chrome", StringComparison.OrdinalIgnoreCase) >= 0)   return ("Google Chrome",    false);
                if (progId.IndexOf("Firefox", StringComparison.OrdinalIgnoreCase) >= 0)  return ("Mozilla Firefox",   false);
                // The bare "Edge" test matches any ProgId containing that word, so it must stay
                // after the more specific checks.
                if (progId.IndexOf("MSEdge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    progId.IndexOf("Edge",   StringComparison.OrdinalIgnoreCase) >= 0)    return ("Microsoft Edge",    false);
                if (progId.IndexOf("Brave", StringComparison.OrdinalIgnoreCase) >= 0)    return ("Brave",             false);
                if (progId.IndexOf("Opera", StringComparison.OrdinalIgnoreCase) >= 0)    return ("Opera",             false);
                // An unknown but non-empty ProgId is returned as the name itself.
                if (!string.IsNullOrEmpty(progId)) return (progId, false);
            }
            catch { }
            // An empty name with false means nothing could be read.
            return ("", false);
        }

        // ─── Validação de tamanho de papel (altura) ───────────────────────────────

        public static bool IsValidPaperHeight(float heightMm) => heightMm >= 100f && heightMm <= 500f;

        /// <summary>Ideal = 210mm. Discouraged = 297mm. Ok = qualquer outro válido (100–500mm).</summary>
        public static PaperLengthGrade GradePaperHeight(float heightMm)
        {
            // Heights strictly within 2 mm of 210 are Ideal, strictly within 2 mm of 297 are
            // Discouraged, and anything else from 100 to 500 inclusive is Ok. For example, 210.5
            // is Ideal, 296 is Discouraged, 212 is Ok and 99.9 is Unsupported.
            const float IdealHeightMm      = 210f;
            const float DiscouragedHeightMm = 297f;
            const float HeightToleranceMm   = 2f;
            // The same inclusive range as IsValidPaperHeight, checked first so out-of-range values
            // never reach the other grades.
            if (heightMm < 100f || heightMm > 500f)                              return PaperLengthGrade.Unsupported;
            if (Math.Abs(heightMm - IdealHeightMm)      < HeightToleranceMm)     return PaperLengthGrade.Ideal;
            if (Math.Abs(heightMm - DiscouragedHeightMm) < HeightToleranceMm)    return PaperLengthGrade.Discouraged;
            return PaperLengthGrade.Ok;
        }
        /// <summary>Estado persistido em HKLM\SOFTWARE\BELDAFEN\Install, lido pelo Uninstaller.</summary>
        private const string InstallStateKey = @"SOFTWARE\BELDAFEN\Install";
        /// <summary>
        /// The Programs and Features entry. RegisterInControlPanel writes it and
        /// UnregisterFromControlPanel removes it.
        /// </summary>
        private const string UninstallEntryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BELDAFEN";

        /// <summary>
        /// Sets the flag that ReadInstallRecord reads back; errors are ignored.
        /// </summary>
        public static void RecordShortcutsInstalled()
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(InstallStateKey, true);
                key?.SetValue("ShortcutsInstalled", 1, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Adds "service:dir" to the comma-separated ServicesInstalled value. Neither name may
        /// contain ',' or ':', because ReadInstallRecord splits on both.
        /// </summary>
        public static void RecordServiceInstalled(string serviceName, string dirName)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(InstallStateKey, true);
                if (key == null) return;
                    // Loads the existing list into a set, dropping empty pieces, so recording the
                    // same pair twice keeps one entry; "A:a,B:b" plus A:a stays two entries.
                    var list = new HashSet<string>((key.GetValue("ServicesInstalled", "")?.ToString() ?? ""
                ).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                // The service name and folder are joined with ':'; ReadInstallRecord splits them
                // again.
                list.Add($"{serviceName}:{dirName}");
                // Written as a string value; the order of entries follows the set's enumeration.
                key.SetValue("ServicesInstalled", string.Join(",", list));
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as RecordShortcutsInstalled, for the pass-reader driver flag.
        /// </summary>
        public static void RecordLogoDriverInstalled()
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(InstallStateKey, true);
                key?.SetValue("LogoDriverInstalled", 1, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Reads back what the Record methods and RegisterInControlPanel stored. A missing key
        /// gives defaults: flags false, an empty service list and an empty path. An error midway
        /// stops reading and returns whatever was read so far.
        /// </summary>
        public static InstallRecord ReadInstallRecord()
        {
            var rec = new InstallRecord();
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(InstallStateKey);
                // No state key means nothing was recorded.
                if (key == null) return rec;
                // Convert.ToInt32 turns the stored DWORD into an int; the default 0 means not
                // installed.
                rec.ShortcutsInstalled  = Convert.ToInt32(key.GetValue("ShortcutsInstalled", 0))  != 0;
                rec.LogoDriverInstalled = Convert.ToInt32(key.GetValue("LogoDriverInstalled", 0)) != 0;
                rec.InstallPath         = key.GetValue("InstallPath", "")?.ToString() ?? "";
                string svcRaw           = key.GetValue("ServicesInstalled", "")?.ToString() ?? "";
                foreach (string entry in svcRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // "Svc:dir" gives ServiceName "Svc" and DirName "dir". An entry without ':'
                    // gets an empty DirName, and anything after a second ':' is dropped.
                    string[] parts = entry.Split(':');
                    rec.Services.Add(new ServiceRecord { ServiceName = parts[0], DirName = parts.Length > 1 ? parts[1] : "" });
                }
            }
            catch { }
            return rec;
        }

        // ─── Painel de Controlo / desinstalação ──────────────────────────────────

        public static readonly string InstallerExeInstallPath =
            Path.Combine(BeldafenInstallDir, "InstaladorBeldafen.exe");

        /// <summary>
        /// Copies the running installer into the install folder and registers it as the uninstaller
        /// in the Windows program list. Each half logs its own failure and does not stop the other.
        /// </summary>
        public static void RegisterInControlPanel(string currentExePath, Action<string> log)
        {
            // Copia o exe do instalador para a pasta permanente (para ser usado na desinstalação)
            try
            {
                // The folder may not exist yet if no earlier step created it.
                Directory.CreateDirectory(BeldafenInstallDir);
                // UninstallString points to this copy.
                File.Copy(currentExePath, InstallerExeInstallPath, overwrite: true);
                log?.Invoke($"  Desinstalador copiado para {InstallerExeInstallPath}");
            }
            catch (Exception ex) { log?.Invoke("  Aviso (cópia exe): " + ex.Message); }

            // Entrada no Painel de Controlo
            try
            {
                // Creates or opens the uninstall entry; existing values are overwritten.
                using var key = Registry.LocalMachine.CreateSubKey(UninstallEntryKey, true);
                if (key != null)
                {
                    key.SetValue("DisplayName",     "Assistente de Instalação BELDAFEN");
                    key.SetValue("DisplayVersion",  "2.0.0");
                    key.SetValue("Publisher",       "BELDAFEN");
                    // The quoted exe path followed by /uninstall is the command Windows runs when
                    // the user uninstalls.
                    key.SetValue("UninstallString", $"\"{InstallerExeInstallPath}\" /uninstall");
                    key.SetValue("DisplayIcon",     $"{InstallerExeInstallPath},0");
                    // The install date is written as yyyyMMdd.
                    key.SetValue("InstallDate",     DateTime.Now.ToString("yyyyMMdd"));
                    key.SetValue("InstallLocation", BeldafenInstallDir);
                    // Hides the Modify and Repair options, leaving only Uninstall.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                // Marca o caminho de instalação no registo de estado
                using var sk = Registry.LocalMachine.CreateSubKey(InstallStateKey, true);
                // The install path is also stored in the state key for ReadInstallRecord.
                sk?.SetValue("InstallPath", BeldafenInstallDir);
                log?.Invoke("✓ Instalação registada no Painel de Controlo.");
            }
            catch (Exception ex) { log?.Invoke("  Aviso (registo PC): " + ex.Message); }
        }

        /// <summary>
        /// Removes the uninstall entry and the whole product key under SOFTWARE, including the
        /// install state that ReadInstallRecord reads, so call it only once the record is no longer
        /// needed. Errors are ignored.
        /// </summary>
        public static void UnregisterFromControlPanel()
        {
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallEntryKey, false); } catch { }
            // This deletes the key tree that contains InstallStateKey.
            try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BELDAFEN", false); } catch { }
        }

        // ─── Desinstalação — atalhos web ──────────────────────────────────────────

        public static void RemoveWebShortcutsForUninstall(Action<string> log)
        {
            // Scans only the top-level .url files of the user's desktop and the all-users Programs
            // folder, the same places CreateWebShortcuts writes to.
            string desktop    = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string publicStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
            int removed = 0;
            foreach (string dir in new[] { desktop, publicStart })
            {
                // A missing folder is skipped.
                if (!Directory.Exists(dir)) continue;
                foreach (string f in Directory.GetFiles(dir, "*.url"))
                {
                    try
                    {
                        string content = File.ReadAllText(f);
                        // A file matches when its text contains any full shortcut URL, unlike
                        // IsLegacyShortcut, which also checks names and fragments.
                        if (WebShortcuts.Any(s => content.IndexOf(s.Url, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            File.Delete(f); removed++;
                            log?.Invoke($"  Removido: {Path.GetFileName(f)}");
                        }
                    }
                    catch { }
                }
            }
            // Deletes the extracted icons; the install folder itself stays.
            foreach (var (_, _, icon) in WebShortcuts)
            {
                string icoPath = Path.Combine(BeldafenInstallDir, icon);
                try { if (File.Exists(icoPath)) File.Delete(icoPath); } catch { }
            }
            // Tells the shell to refresh after the removals.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            log?.Invoke(removed > 0 ? $"✓ {removed} atalho(s) web removido(s)." : "  Nenhum atalho web encontrado.");
        }

        /// <summary>
        /// Removes the service, then deletes its folder under BeldafenTransportDir. An empty
        /// dirName skips the folder step. A deletion failure is logged, not thrown.
        /// </summary>
        public static void UninstallTransportService(string serviceName, string dirName, Action<string> log)
        {
            // The service is removed before the folder so the exe is no longer running.
            StopAndDeleteService(serviceName, log);
            // Skips folder deletion when no folder name was recorded.
            if (!string.IsNullOrEmpty(dirName))
            {
                string dir = Path.Combine(BeldafenTransportDir, dirName);
                if (Directory.Exists(dir))
                {
                    try { Directory.Delete(dir, true); log?.Invoke($"  Pasta removida: {dir}"); }
                    catch (Exception ex) { log?.Invoke($"  Aviso: {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Removes the receipt printer through PowerShell; the quoted literal must match
        /// PrinterName.
        /// </summary>
        public static void RemoveBeldafenPrinter(Action<string> log)
        {
            log?.Invoke("  A remover impressora 'Beldafen Recibos'...");
            // Output is captured, so the stderr text is logged when the exit code is not 0.
            var (code, _, stderr) = RunProcess("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Remove-Printer -Name 'Beldafen Recibos' -ErrorAction SilentlyContinue\"", log, true);
            // On a non-zero exit only stderr is logged, not the code.
            log?.Invoke(code == 0 ? "✓ Impressora 'Beldafen Recibos' removida." : $"  Aviso: {stderr?.Trim()}");
        }

        /// <summary>
        /// O exe corrente está em uso e não pode eliminar-se a si próprio.
        /// Agenda a eliminação para depois de o processo terminar, via script temporário.
        /// </summary>
        public static void ScheduleExeDeletion(string exePath)
        {
            try
            {
                // The folder is removed after the exe, and only if it is then empty.
                string dir    = Path.GetDirectoryName(exePath);
                // Fixed file name in the temp folder; each call overwrites it.
                string script = Path.Combine(Path.GetTempPath(), "beldafen_cleanup.bat");
                // The batch file waits 3 s for this process to exit, force-deletes the exe,
                // removes the folder only if empty (rd without /s), then deletes itself through
                // %~f0.
                File.WriteAllText(script,
                    "@echo off\r\ntimeout /t 3 /nobreak >nul\r\n" +
                    $"del /f /q \"{exePath}\"\r\nrd /q \"{dir}\" 2>nul\r\ndel /f /q \"%~f0\"\r\n",
                    Encoding.ASCII);
                // Started hidden without waiting for it. The caller should exit promptly, so the
                // exe is no longer locked when the delete runs.
                Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = $"/c \"{script}\"", CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
        }

        // ─── Helpers ──────────────────────────────────────────────────────────────

        public static string NormalizePath(string path)
            => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// Starts exe with args hidden and waits for it to exit. With captureOutput, stdout and
        /// stderr are returned and no exit code is logged. Without it, both strings are empty and a
        /// non-zero exit is logged. A start failure is logged and returns (-1, "", message) instead
        /// of throwing.
        /// </summary>
        public static (int ExitCode, string Stdout, string Stderr) RunProcess(
            string exe, string args, Action<string> log, bool captureOutput = false)
        {
            try
            {
                // UseShellExecute must be false for stream redirection and for CreateNoWindow to
                // apply.
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = captureOutput,
                    RedirectStandardError  = captureOutput,
                };
                // The Process is disposed on return; ExitCode is read before that.
                using var proc = new Process { StartInfo = psi };
                proc.Start();
                string stdout = "", stderr = "";
                // Redirected streams must be read, or a chatty child process could block on a full
                // pipe.
                if (captureOutput)
                {
                    // Both streams are read asynchronously before waiting, so a child that fills
                    // one pipe cannot block while this thread waits on the other.
                    var tOut = proc.StandardOutput.ReadToEndAsync();
                    var tErr = proc.StandardError.ReadToEndAsync();
                    proc.WaitForExit();
                    // After WaitForExit, both reads complete once the streams close.
                    stdout = tOut.Result; stderr = tErr.Result;
                }
                else
                {
                    // Without capture the child inherits no pipes, so a plain wait is enough.
                    proc.WaitForExit();
                    if (log != null && proc.ExitCode != 0)
                        log($"  [{Path.GetFileName(exe)}] saiu com código {proc.ExitCode}");
                }
                // With capture, a non-zero exit is left for the caller to report.
                return (proc.ExitCode, stdout, stderr);
            }
            catch (Exception ex)
            {
                // Typical causes are a missing exe or a file that cannot be started.
                log?.Invoke($"  ERRO ao lançar processo '{Path.GetFileName(exe)}': {ex.Message}");
                return (-1, "", ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the resource is missing or is not an image. The bytes are copied into
        /// a MemoryStream that stays with the image, because GDI+ needs its source stream open for
        /// the image's lifetime.
        /// </summary>
        public static Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                // The MemoryStream is deliberately not disposed, because the image depends on it.
                return Image.FromStream(new MemoryStream(ReadAllBytes(stream)));
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads a stream to its end into a new byte array.
        /// </summary>
        private static byte[] ReadAllBytes(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        // ─── Tipos ────────────────────────────────────────────────────────────────

        public class ServiceRecord
        {
            /// <summary>
            /// Service name as registered with sc.
            /// </summary>
            public string ServiceName { get; set; }
            /// <summary>
            /// Folder name under BeldafenTransportDir; empty when the record had none.
            /// </summary>
            public string DirName { get; set; }
        }

        /// <summary>
        /// Install state as read back by ReadInstallRecord.
        /// </summary>
        public class InstallRecord
        {
            /// <summary>
            /// True once RecordShortcutsInstalled has run.
            /// </summary>
            public bool ShortcutsInstalled { get; set; }
            public bool LogoDriverInstalled { get; set; }
            /// <summary>
            /// Never null; filled in the order the entries were stored.
            /// </summary>
            public List<ServiceRecord> Services { get; set; } = new List<ServiceRecord>();
            /// <summary>
            /// Empty until RegisterInControlPanel has run.
            /// </summary>
            public string InstallPath { get; set; } = "";
        }

        /// <summary>
        /// Managed copy of the Win32 PRINTER_DEFAULTS with the same field order. Only DesiredAccess
        /// is set here; the two pointers stay zero.
        /// </summary>
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        /// <summary>
        /// Read layout: PtrToStructure marshals each string from its native pointer, so the values
        /// stay valid after the buffer is freed. The field order must match PRINTER_INFO_2 exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2_READ
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            /// <summary>
            /// Kept as a pointer; the DEVMODE is not read through this struct.
            /// </summary>
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            /// <summary>
            /// The source printer's attribute bits, adjusted in CreateOrReuseBeldafenPrinter before
            /// reuse.
            /// </summary>
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Write layout: every string is an IntPtr that the caller allocates and frees, so
        /// AddPrinter sees stable native pointers. It has the same field order as the read struct;
        /// pDevMode is the eighth field, whose offset ApplyPaperDevMode patches.
        /// </summary>
        private struct PRINTER_INFO_2_WRITE
        {
            public IntPtr pServerName;
            public IntPtr pPrinterName;
            public IntPtr pShareName;
            public IntPtr pPortName;
            public IntPtr pDriverName;
            public IntPtr pComment;
            public IntPtr pLocation;
            public IntPtr pDevMode;
            public IntPtr pSepFile;
            public IntPtr pPrintProcessor;
            public IntPtr pDatatype;
            public IntPtr pParameters;
            public IntPtr pSecurityDescriptor;
            /// <summary>
            /// Written from the adjusted source attributes, with the local bit on and the hidden
            /// bit off.
            /// </summary>
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Level-9 printer info: a single DEVMODE pointer.
        /// </summary>
        private struct PRINTER_INFO_9
        {
            public IntPtr pDevMode;
        }

        /// <summary>
        /// Ordered from best to worst, as GradePaperHeight returns them.
        /// </summary>
        public enum PaperLengthGrade
        {
            Ideal = 0,
            Ok = 1,
            Discouraged = 2,
            Unsupported = 3,
        }
    }
}
