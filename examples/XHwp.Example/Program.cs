// How a host uses XHwp: open a document, type a line at its end, save it, paint page 1 as PNG,
// and print it to a file when PRINTER names a printer.
using XHwp.Core;
using XHwp.Core.Native;
using XHwp.Render;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: XHwp.Example <document> <output folder>");
    return 2;
}
var (path, outDir) = (args[0], args[1]);
Directory.CreateDirectory(outDir);
var name = Path.GetFileNameWithoutExtension(path);

using var fonts = new CoreFonts();
using var editor = CoreEditor.Open(path, fonts);

var end = editor.Move(new XhwpCaret { pos = Pos.Body(0, 0), goal_x = Pos.NoGoal }, Move.DocEnd)!.Value.pos;
var typed = editor.Type(new InputCtx(end, end), "\nTyped by XHwp.Example");
if (!typed.Ok) throw new InvalidOperationException(typed.Message);

var saved = Path.Combine(outDir, name + ".saved" + Path.GetExtension(path));
File.WriteAllBytes(saved, editor.Save(1));
Console.WriteLine($"saved    {saved}");

var list = DisplayList.Decode(editor.DisplayListBytes());
var page = list.Pages[0];
const double scale = 96 / 7200.0; // HWPUNIT → pixels at 96 dpi
using var gdiFonts = new GdiFonts(fonts, new Dictionary<uint, FontSetup.FaceMeta>());
using var images = new ImageCache(editor.PictureBytes(() => path));
var renderer = new PageRenderer(gdiFonts, images);
using (var bitmap = new PageBitmap((int)(page.Width * scale), (int)(page.Height * scale)))
{
    bitmap.Clear(System.Drawing.Color.White);
    renderer.Paint(bitmap.Dc, list, 0, scale, 0, 0);
    var png = Path.Combine(outDir, name + ".page1.png");
    bitmap.SavePng(png);
    Console.WriteLine($"painted  {png}");
}

if (Environment.GetEnvironmentVariable("PRINTER") is { Length: > 0 } printer && GdiPrint.DefaultPrinter() == printer)
{
    var output = Path.Combine(outDir, name + ".print.png");
    var job = new GdiPrint.Job(printer, name, Enumerable.Range(0, list.Pages.Count).ToArray(), OutputFile: output);
    GdiPrint.Print(job, list, renderer, p => (list.Pages[p].Width, list.Pages[p].Height));
    Console.WriteLine($"printed  {output}");
}
return 0;
