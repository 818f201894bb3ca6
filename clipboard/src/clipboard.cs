/*
 * Command-line helper that moves figure data between files and the Windows clipboard and renders
 * figures as metafiles. The write mode reads every input file first and then opens the clipboard
 * under a hidden owner window. It empties the clipboard and places each requested format. The read
 * mode lists every format on the clipboard, saves selected formats into a folder and prints the
 * format names. The emf mode renders a JSON figure of paths and text into an EMF+ dual metafile,
 * then patches its header for a 96 dpi reference device. Exit code 0 means success, 1 a usage
 * error or exception, and 2 that the clipboard stayed locked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Web.Script.Serialization;

static class OfficeClipboard
{
    /// <summary>
    /// Predefined clipboard format ids (Unicode text, enhanced metafile, device-independent bitmap)
    /// and the GlobalAlloc flag for movable memory, which clipboard data handles require.
    /// </summary>
    const uint CF_UNICODETEXT = 13, CF_ENHMETAFILE = 14, CF_DIB = 8, GMEM_MOVEABLE = 2;

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll", SetLastError = true)] static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetClipboardData(uint format, IntPtr data);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClipboardFormatName(uint format, StringBuilder name, int size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalFree(IntPtr memory);
    [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr memory);
    [DllImport("gdi32.dll", SetLastError = true)] static extern IntPtr SetEnhMetaFileBits(uint size, byte[] data);
    [DllImport("gdi32.dll", SetLastError = true)] static extern uint GetEnhMetaFileBits(IntPtr metafile, uint size, byte[] data);
    [DllImport("gdi32.dll")] static extern bool DeleteEnhMetaFile(IntPtr metafile);

    /// <summary>
    /// Dispatches on the first argument; any exception is reported by its message on stderr and
    /// turned into exit code 1.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length >= 1 && args[0] == "write") return Write(args);
            if (args.Length == 2 && args[0] == "read") return Read(args[1]);
            // The emf mode takes a figure JSON file, an output path and an optional payload file,
            // whose ASCII content is trimmed before being embedded.
            if ((args.Length == 3 || args.Length == 4) && args[0] == "emf") { FigureMetafile.Write(args[1], args[2], args.Length == 4 ? File.ReadAllText(args[3], Encoding.ASCII).Trim() : null); return 0; }
            Console.Error.WriteLine("usage: write [--emf f] [--png f] [--text f] [--custom name f] | read <folder>");
            return 1;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
    /// <summary>
    /// Another process may briefly hold the clipboard, so opening is retried 40 times with 25 ms
    /// pauses, about one second, before giving up.
    /// </summary>
    static bool Open(IntPtr owner)
    {
        for (int i = 0; i < 40; i++) { if (OpenClipboard(owner)) return true; Thread.Sleep(25); }
        return false;
    }
    /// <summary>
    /// Copies bytes into a new movable global block; an empty array still gets a 1-byte block
    /// because a zero-size allocation cannot carry data.
    /// </summary>
    static IntPtr Global(byte[] bytes)
    {
        IntPtr memory = GlobalAlloc(GMEM_MOVEABLE, new UIntPtr((uint)Math.Max(1, bytes.Length)));
        if (memory == IntPtr.Zero) throw new OutOfMemoryException("GlobalAlloc");
        IntPtr target = GlobalLock(memory); Marshal.Copy(bytes, 0, target, bytes.Length); GlobalUnlock(memory); return memory;
    }
    /// <summary>
    /// On success the system takes ownership of the block, so it is freed here only when
    /// SetClipboardData fails.
    /// </summary>
    static void Put(uint format, IntPtr data)
    {
        if (SetClipboardData(format, data) == IntPtr.Zero) { GlobalFree(data); throw new InvalidOperationException("SetClipboardData " + format + " failed: " + Marshal.GetLastWin32Error()); }
    }
    /// <summary>
    /// Builds a packed CF_DIB: a 40-byte BITMAPINFOHEADER followed by 24-bit bottom-up pixel rows.
    /// </summary>
    static byte[] DibFromPng(byte[] png)
    {
        using (Bitmap source = new Bitmap(new MemoryStream(png)))
        using (Bitmap target = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
        {
            // Keeps the source DPI so it can be written as pixels-per-metre in the header.
            target.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            // Drawing onto a white 24-bit canvas flattens any transparency, since the DIB carries
            // no alpha channel.
            using (Graphics graphics = Graphics.FromImage(target)) { graphics.Clear(Color.White); graphics.DrawImage(source, 0, 0, source.Width, source.Height); }
            BitmapData data = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Rows are padded to a multiple of 4 bytes: for width 5, 5*3+3 = 18, masked with
                // ~3 gives 16 bytes per row.
                int stride = target.Width * 3 + 3 & ~3; byte[] bytes = new byte[40 + stride * target.Height];
                // Header fields in order: size 40, width, positive height (bottom-up), 1 plane, 24
                // bits, BI_RGB (0), image size, then DPI / 0.0254 as pixels per metre (96 dpi
                // gives 3780), and zero palette counts.
                using (BinaryWriter writer = new BinaryWriter(new MemoryStream(bytes))) { writer.Write(40); writer.Write(target.Width); writer.Write(target.Height); writer.Write((short)1); writer.Write((short)24); writer.Write(0); writer.Write(stride * target.Height); writer.Write((int)Math.Round(source.HorizontalResolution / 0.0254)); writer.Write((int)Math.Round(source.VerticalResolution / 0.0254)); writer.Write(0); writer.Write(0); }
                byte[] row = new byte[stride];
                // GDI+ row y is copied to DIB row height-1-y, flipping top-down scanlines into
                // bottom-up order; the copy length is capped at the padded stride.
                for (int y = 0; y < target.Height; y++) { Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, Math.Min(stride, Math.Abs(data.Stride))); Buffer.BlockCopy(row, 0, bytes, 40 + (target.Height - 1 - y) * stride, stride); }
                return bytes;
            }
            finally { target.UnlockBits(data); }
        }
    }
    /// <summary>
    /// Each option takes a file path and --custom takes a format name plus a path; a later repeat
    /// of a single-value option replaces the earlier one.
    /// </summary>
    static int Write(string[] args)
    {
        string emf = null, png = null, dib = null, txt = null;
        List<KeyValuePair<string, string>> custom = new List<KeyValuePair<string, string>>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--emf" && i + 1 < args.Length) emf = args[++i];
            else if (args[i] == "--png" && i + 1 < args.Length) png = args[++i];
            else if (args[i] == "--dib" && i + 1 < args.Length) dib = args[++i];
            else if (args[i] == "--text" && i + 1 < args.Length) txt = args[++i];
            else if (args[i] == "--custom" && i + 2 < args.Length) { custom.Add(new KeyValuePair<string, string>(args[i + 1], args[i + 2])); i += 2; }
            else throw new ArgumentException("Unknown argument " + args[i]);
        }
        // All files are read and converted before the clipboard is opened, so a missing or bad
        // file throws before any existing clipboard content is emptied.
        byte[] emfBytes = emf != null ? File.ReadAllBytes(emf) : null;
        byte[] pngBytes = png != null ? File.ReadAllBytes(png) : null;
        byte[] dibBytes = dib != null ? DibFromPng(File.ReadAllBytes(dib)) : null;
        // CF_UNICODETEXT must be UTF-16 with a terminating null character, so the UTF-8 file text
        // is re-encoded and "\0" appended.
        byte[] text = txt != null ? Encoding.Unicode.GetBytes(File.ReadAllText(txt, Encoding.UTF8) + "\0") : null;
        List<KeyValuePair<uint, byte[]>> formats = new List<KeyValuePair<uint, byte[]>>();
        // Registering a name returns the same id for the same name system-wide, so custom formats
        // can be resolved before opening.
        foreach (KeyValuePair<string, string> item in custom) formats.Add(new KeyValuePair<uint, byte[]>(RegisterClipboardFormat(item.Key), File.ReadAllBytes(item.Value)));
        using (Owner owner = new Owner())
        {
            // The hidden window becomes the clipboard owner after EmptyClipboard; if the clipboard
            // stays locked, nothing is changed and 2 is returned.
            if (!Open(owner.Handle)) return 2;
            try
            {
                // Clears the previous content and hands ownership to the opening window; formats
                // are then added one after another.
                EmptyClipboard();
                if (emfBytes != null)
                {
                    // CF_ENHMETAFILE takes a metafile handle rather than global memory, so the raw
                    // bytes are turned into a handle and deleted if the clipboard rejects it.
                    IntPtr metafile = SetEnhMetaFileBits((uint)emfBytes.Length, emfBytes);
                    if (metafile == IntPtr.Zero) throw new InvalidOperationException("Invalid metafile");
                    if (SetClipboardData(CF_ENHMETAFILE, metafile) == IntPtr.Zero) { DeleteEnhMetaFile(metafile); throw new InvalidOperationException("SetClipboardData EMF failed"); }
                }
                if (pngBytes != null) Put(RegisterClipboardFormat("PNG"), Global(pngBytes));
                if (dibBytes != null) Put(CF_DIB, Global(dibBytes));
                if (text != null) Put(CF_UNICODETEXT, Global(text));
                // A failure in any Put throws after earlier formats were already set; the finally
                // still closes the clipboard.
                foreach (KeyValuePair<uint, byte[]> item in formats) Put(item.Key, Global(item.Value));
            }
            finally { CloseClipboard(); }
        }
        return 0;
    }
    /// <summary>
    /// Returns a copy of a global block's content, or null for a missing handle or one that cannot
    /// be locked; the length comes from GlobalSize, which can exceed the bytes originally stored.
    /// </summary>
    static byte[] GlobalBytes(IntPtr memory)
    {
        if (memory == IntPtr.Zero) return null;
        int size = (int)GlobalSize(memory).ToUInt32();
        IntPtr data = GlobalLock(memory); if (data == IntPtr.Zero) return null;
        try { byte[] bytes = new byte[size]; Marshal.Copy(data, bytes, 0, size); return bytes; }
        finally { GlobalUnlock(memory); }
    }
    /// <summary>
    /// Reads without an owner window because nothing is placed on the clipboard.
    /// </summary>
    static int Read(string folder)
    {
        Directory.CreateDirectory(folder);
        List<string> names = new List<string>();
        if (!Open(IntPtr.Zero)) return 2;
        try
        {
            uint png = RegisterClipboardFormat("PNG");
            // EnumClipboardFormats(0) starts the walk and each call returns the next format after
            // the given one, ending with 0.
            for (uint format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
            {
                StringBuilder buffer = new StringBuilder(256);
                // Predefined formats have no registered name, so GetClipboardFormatName returns 0
                // and the list shows "#" plus the id, for example "#13" for Unicode text.
                names.Add(GetClipboardFormatName(format, buffer, buffer.Capacity) > 0 ? buffer.ToString() : "#" + format);
            }
            IntPtr metafile = GetClipboardData(CF_ENHMETAFILE);
            if (metafile != IntPtr.Zero)
            {
                // The first call with a null buffer returns the required size; anything empty or
                // 64 MiB (64 << 20 = 67108864 bytes) or larger is not saved.
                uint needed = GetEnhMetaFileBits(metafile, 0, null);
                if (needed > 0 && needed < 64u << 20) { byte[] bytes = new byte[needed]; GetEnhMetaFileBits(metafile, needed, bytes); File.WriteAllBytes(Path.Combine(folder, "clipboard.emf"), bytes); }
            }
            // Each optional format is saved only if present and below the same 64 MiB cap.
            byte[] pngBytes = GlobalBytes(GetClipboardData(png));
            if (pngBytes != null && pngBytes.Length < 64 << 20) File.WriteAllBytes(Path.Combine(folder, "clipboard.png"), pngBytes);
            // Two named registered formats are saved as drawing.json and clipboard.cdx when
            // present.
            byte[] drawing = GlobalBytes(GetClipboardData(RegisterClipboardFormat("Molecule Studio Drawing")));
            if (drawing != null && drawing.Length < 64u << 20) File.WriteAllBytes(Path.Combine(folder, "drawing.json"), drawing);
            byte[] cdx = GlobalBytes(GetClipboardData(RegisterClipboardFormat("ChemDraw Interchange Format")));
            if (cdx != null && cdx.Length < 64u << 20) File.WriteAllBytes(Path.Combine(folder, "clipboard.cdx"), cdx);
        }
        finally { CloseClipboard(); }
        // Format names are printed only after the clipboard is closed, one per line without a
        // trailing newline.
        Console.Out.Write(string.Join("\n", names.ToArray()));
        return 0;
    }
    /// <summary>
    /// A window with parent HWND_MESSAGE (-3) is message-only: it has a handle to own the clipboard
    /// but is never shown.
    /// </summary>
    sealed class Owner : NativeWindow, IDisposable
    {
        public Owner() { CreateHandle(new CreateParams { Parent = new IntPtr(-3) }); }
        public void Dispose() { DestroyHandle(); }
    }
}

// EMF+ carries these geometric primitives as floating point records rather than truncating
// them to integer EMF coordinates. The metafile comment carries the optional payload.
static class FigureMetafile
{
    /// <summary>
    /// JSON numbers may arrive as int or decimal; conversion uses the invariant culture so the
    /// result never depends on locale.
    /// </summary>
    static float Number(object value) { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
    /// <summary>
    /// A paint is a dictionary with "color" as "#rrggbb" and optional "opacity"; a non-dictionary
    /// or a color not six hex digits yields null, meaning nothing is painted, while a missing
    /// "color" key throws.
    /// </summary>
    static Color? Paint(object value)
    {
        Dictionary<string, object> paint = value as Dictionary<string, object>;
        if (paint == null) return null;
        string hex = ((string)paint["color"]).TrimStart('#'); if (hex.Length != 6) return null;
        // Opacity is clamped to 0..1 and scaled to alpha: "#FF8000" at 0.5 gives alpha
        // round(127.5) = 128 and RGB 255, 128, 0.
        float opacity = paint.ContainsKey("opacity") ? Math.Max(0, Math.Min(1, Number(paint["opacity"]))) : 1;
        return Color.FromArgb((int)Math.Round(opacity * 255), Convert.ToInt32(hex.Substring(0, 2), 16), Convert.ToInt32(hex.Substring(2, 2), 16), Convert.ToInt32(hex.Substring(4, 2), 16));
    }
    /// <summary>
    /// Parses only absolute M, L, C and Z commands (lowercase letters are treated the same); every
    /// coordinate is multiplied by scale, so "M0 0 L72 0" in points becomes a line from 0 to 25.4
    /// mm.
    /// </summary>
    static System.Drawing.Drawing2D.GraphicsPath PathOf(string d, float scale, bool evenOdd)
    {
        System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath(evenOdd ? System.Drawing.Drawing2D.FillMode.Alternate : System.Drawing.Drawing2D.FillMode.Winding);
        // Tokens are command letters or signed decimals with optional exponent; the counter is
        // shared by the lambda, so each n() consumes the next number, and a command short of
        // coordinates throws when the index runs past the end.
        MatchCollection tokens = Regex.Matches(d, @"[MLCZ]|-?(?:\d+(?:\.\d+)?|\.\d+)(?:e[-+]?\d+)?", RegexOptions.IgnoreCase); int i = 0; Func<float> n = delegate { return float.Parse(tokens[i++].Value, CultureInfo.InvariantCulture) * scale; };
        PointF current = PointF.Empty; bool open = false;
        while (i < tokens.Count)
        {
            string command = tokens[i++].Value.ToUpperInvariant();
            // A new M while a figure is still open starts a separate figure instead of joining it
            // with a line.
            if (command == "M") { if (open) p.StartFigure(); current = new PointF(n(), n()); open = true; }
            else if (command == "L") { PointF q = new PointF(n(), n()); p.AddLine(current, q); current = q; }
            else if (command == "C") { PointF c1 = new PointF(n(), n()), c2 = new PointF(n(), n()), q = new PointF(n(), n()); p.AddBezier(current, c1, c2, q); current = q; }
            else if (command == "Z") { p.CloseFigure(); open = false; }
            else throw new InvalidDataException("Ungültiger Pfad.");
        }
        // A number found where a command letter is expected fails the command check and throws.
        return p;
    }
    /// <summary>
    /// The JSON needs "unit", "width", "height" and "items"; each item's "kind" selects path or
    /// text drawing, and items of any other kind are skipped.
    /// </summary>
    public static void Write(string figureFile, string output, string payload)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1 << 27 };
        Dictionary<string, object> document = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(figureFile, Encoding.UTF8));
        // "mm" keeps values as millimetres; any other unit is treated as points, 25.4/72 mm each,
        // so width 144 becomes 50.8 mm.
        float toMM = (string)document["unit"] == "mm" ? 1f : 25.4f / 72f;
        float width = Number(document["width"]) * toMM, height = Number(document["height"]) * toMM;
        // The negated test also rejects NaN, since every comparison with NaN is false; the size
        // must lie in (0, 2000] mm.
        if (!(width > 0 && height > 0 && width <= 2000 && height <= 2000)) throw new InvalidDataException("Ungültige Abbildungsgröße.");
        using (Graphics reference = Graphics.FromHwnd(IntPtr.Zero))
        { Metafile created; IntPtr hdc = reference.GetHdc();
          // The metafile is recorded against the screen's device context with a millimetre frame;
          // the DC is released right after construction, before any drawing.
          try { created = new Metafile(output, hdc, new RectangleF(0, 0, width, height), MetafileFrameUnit.Millimeter, EmfType.EmfPlusDual, "Molecule Studio"); } finally { reference.ReleaseHdc(hdc); }
        using (Metafile file = created)
        using (Graphics g = Graphics.FromImage(file))
        {
            // Millimetre page units let all scaled document coordinates be used directly.
            g.PageUnit = GraphicsUnit.Millimeter; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias; g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            // The payload is embedded as a metafile comment behind a fixed ASCII tag, ahead of all
            // drawing records.
            if (!string.IsNullOrEmpty(payload)) g.AddMetafileComment(Encoding.ASCII.GetBytes("MSTUDIO1" + payload));
            // Items are painted in list order, so later items cover earlier ones.
            foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)document["items"])
            {
                if ((string)item["kind"] == "path") DrawPath(g, item, toMM);
                else if ((string)item["kind"] == "text") DrawText(g, item, toMM);
            }
          }
        }
        // Word/LibreOffice determine the natural picture size from the EMF header. Describe the
        // reference device at 96 dpi: szlMillimeters and szlMicrometers are derived from the
        // device size in pixels, where 1 px is 25.4/96 mm.
        DescribeReferenceAt96Dpi(output);
    }
    /// <summary>
    /// Patches the EMF header in place: offset 4 holds the header size, 72 and 76 the reference
    /// device size in pixels, 80 and 84 its size in millimetres, and 100 and 104 its size in
    /// micrometres.
    /// </summary>
    static void DescribeReferenceAt96Dpi(string file)
    {
        byte[] bytes = File.ReadAllBytes(file); int header = BitConverter.ToInt32(bytes, 4);
        int deviceWidth = BitConverter.ToInt32(bytes, 72), deviceHeight = BitConverter.ToInt32(bytes, 76);
        // Without a valid device size there is nothing to derive, so the file stays unchanged.
        if (deviceWidth <= 0 || deviceHeight <= 0) return;
        // A 1920 × 1080 pixel device gives 1920 * 25.4 / 96 = 508 mm by 285.75, rounded to 286 mm.
        int widthMM = (int)Math.Round(deviceWidth * 25.4 / 96.0), heightMM = (int)Math.Round(deviceHeight * 25.4 / 96.0);
        BitConverter.GetBytes(widthMM).CopyTo(bytes, 80); BitConverter.GetBytes(heightMM).CopyTo(bytes, 84);
        // The micrometre fields exist only in headers of at least 108 bytes; the same 1920-pixel
        // width gives 508000 µm.
        if (header >= 108) { BitConverter.GetBytes((int)Math.Round(deviceWidth * 25400.0 / 96.0)).CopyTo(bytes, 100); BitConverter.GetBytes((int)Math.Round(deviceHeight * 25400.0 / 96.0)).CopyTo(bytes, 104); }
        File.WriteAllBytes(file, bytes);
    }
    /// <summary>
    /// Fills first and strokes afterwards, so the outline lies on top of the fill; evenOdd switches
    /// the fill rule to alternate.
    /// </summary>
    static void DrawPath(Graphics g, Dictionary<string, object> item, float toMM)
    {
        bool evenOdd = item.ContainsKey("evenOdd") && item["evenOdd"] is bool && (bool)item["evenOdd"];
        using (System.Drawing.Drawing2D.GraphicsPath path = PathOf((string)item["d"], toMM, evenOdd))
        {
            Color? fill = item.ContainsKey("fill") ? Paint(item["fill"]) : null;
            if (fill.HasValue) using (SolidBrush brush = new SolidBrush(fill.Value)) g.FillPath(brush, path);
            Color? stroke = item.ContainsKey("stroke") ? Paint(item["stroke"]) : null;
            float width = item.ContainsKey("strokeWidth") ? Number(item["strokeWidth"]) * toMM : 0;
            // A missing or unusable stroke paint or a zero width skips outlining, leaving a
            // fill-only shape.
            if (!stroke.HasValue || width <= 0) return;
            using (Pen pen = new Pen(stroke.Value, width))
            {
            // Unknown or missing cap and join names fall back to flat caps and clipped miter
            // joins.
            string cap = item.ContainsKey("cap") ? (string)item["cap"] : "butt", join = item.ContainsKey("join") ? (string)item["join"] : "miter";
            System.Drawing.Drawing2D.LineCap lineCap = cap == "round" ? System.Drawing.Drawing2D.LineCap.Round : cap == "square" ? System.Drawing.Drawing2D.LineCap.Square : System.Drawing.Drawing2D.LineCap.Flat;
            pen.StartCap = lineCap; pen.EndCap = lineCap; pen.DashCap = cap == "round" ? System.Drawing.Drawing2D.DashCap.Round : System.Drawing.Drawing2D.DashCap.Flat;
            pen.LineJoin = join == "round" ? System.Drawing.Drawing2D.LineJoin.Round : join == "bevel" ? System.Drawing.Drawing2D.LineJoin.Bevel : System.Drawing.Drawing2D.LineJoin.MiterClipped;
            pen.MiterLimit = 4;
            System.Collections.IEnumerable rawPattern = item.ContainsKey("dash") ? item["dash"] as System.Collections.IEnumerable : null;
            // GDI+ dash lengths are multiples of the pen width, so each length is divided by the
            // width: dashes 3 and 2 with width 1 stay 3 and 2, each floored at 0.01; a single
            // value is ignored because a pattern needs at least two entries.
            if (rawPattern != null) { List<float> pattern = new List<float>(); foreach (object value in rawPattern) pattern.Add(Math.Max(.01f, Number(value) * toMM / width)); if (pattern.Count >= 2) pen.DashPattern = pattern.ToArray(); }
            g.DrawPath(pen, path);
            }
        }
    }
    /// <summary>
    /// "x" and "y" give the baseline origin; "size" is the em size in document units.
    /// </summary>
    static void DrawText(Graphics g, Dictionary<string, object> item, float toMM)
    {
        Color? fill = item.ContainsKey("fill") ? Paint(item["fill"]) : null;
        // Text without a usable fill, or empty text, is skipped entirely.
        string value = (string)item["text"]; if (!fill.HasValue || string.IsNullOrEmpty(value)) return;
        FontStyle style = FontStyle.Regular; if (item.ContainsKey("bold") && (bool)item["bold"]) style |= FontStyle.Bold; if (item.ContainsKey("italic") && (bool)item["italic"]) style |= FontStyle.Italic;
        float emMM = Number(item["size"]) * toMM, x = Number(item["x"]) * toMM, y = Number(item["y"]) * toMM;
        // A family name that is not installed makes the FontFamily constructor throw
        // ArgumentException, and the code falls back to Arial.
        FontFamily family; try { family = new FontFamily((string)item["family"]); } catch (ArgumentException) { family = new FontFamily("Arial"); }
        // If the family lacks the requested bold or italic combination, regular style is used so
        // Font creation does not fail.
        if (!family.IsStyleAvailable(style)) style = FontStyle.Regular;
        using (family)
        using (Font font = new Font(family, emMM, style, GraphicsUnit.World))
        using (SolidBrush brush = new SolidBrush(fill.Value))
        using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
            // DrawString positions the top of the cell, so drawing at -ascent puts the baseline on
            // the origin: em 10 mm with cell ascent 1800 of em height 2048 gives 8.79 mm.
            float ascent = emMM * family.GetCellAscent(style) / family.GetEmHeight(style);
            System.Drawing.Drawing2D.GraphicsState saved = g.Save();
            // Rotate around the text origin (not by translating an unrotated reference point):
            // crossing/inverted bond labels must retain the exact pivot vector from the bond end.
            float rotate = item.ContainsKey("rotate") ? Number(item["rotate"]) : 0;
            // Translating first makes the rotation pivot around the text origin.
            g.TranslateTransform(x, y);
            if (Math.Abs(rotate) > .01f) g.RotateTransform(rotate);
            // One contiguous DrawString call can choose different fonts for neighbouring
            // characters, so paint in tiny runs and advance the cursor by the measured advance
            // of each character rather than by independently computed positions.
            System.Collections.IList advances = item.ContainsKey("advances") ? item["advances"] as System.Collections.IList : null;
            // Advances are given per UTF-16 code unit in document units; if their count differs
            // from the string length, the whole string is drawn in one call instead.
            if (advances != null && advances.Count == value.Length)
            {
                float cursor = 0;
                for (int i = 0; i < value.Length; i++)
                {
                    if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length)
                    {
                        // Paint a surrogate pair as one run and advance by the advances of both
                        // of its code units.
                        g.DrawString(value.Substring(i, 2), font, brush, cursor, -ascent, format);
                        cursor += (Number(advances[i]) + Number(advances[i + 1])) * toMM;
                        i++;
                    }
                    else
                    {
                        // Whitespace is not painted; its measured advance is carried by the cursor.
                        if (!char.IsWhiteSpace(value[i])) g.DrawString(value[i].ToString(), font, brush, cursor, -ascent, format);
                        cursor += Number(advances[i]) * toMM;
                    }
                }
            }
            else g.DrawString(value, font, brush, 0, -ascent, format);
            // Restores the transform saved before translation so later items are drawn unrotated
            // at the page origin.
            g.Restore(saved);
        }
    }
}
