/*
 * Runs the built console program under mono against a fresh temporary folder of generated images,
 * then checks what it prints and the .jpg files it leaves in that folder. Each test draws its
 * inputs with Draw, launches the program once or twice with Run, and inspects results through
 * Output and JpegWidth. xUnit builds a new instance per test, so each test gets its own folder,
 * and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

namespace CompressImagesFromDir.Tests
{
    // Starts the built program as a user does: mono, a fresh working folder holding images/,
    // standard input redirected.
    public class ProgramTests : IDisposable
    {
        private const string Closing = "按任意键退出。";
        private static readonly string BuiltExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CompressImagesFromDir.exe");
        /// <summary>
        /// The folder is not created here; Draw or the test itself creates it.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "cifd-" + Guid.NewGuid().ToString("N"));

        private static string Run(string dir, string exe = null)
        {
            // The path is quoted so a path with spaces stays a single argument.
            var info = new ProcessStartInfo("mono", "\"" + (exe ?? BuiltExe) + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            info.EnvironmentVariables["npm_config_yes"] = "true";
            info.EnvironmentVariables["NODE_OPTIONS"] = "--no-experimental-fetch";
            using (var p = Process.Start(info))
            {
                // Closing input at once means any read from standard input meets end of input
                // instead of blocking.
                p.StandardInput.Close();
                // Reading starts before the wait, so a full output pipe cannot stall the child
                // while the test waits for it to exit.
                var output = p.StandardOutput.ReadToEndAsync();
                // 300000 ms is five minutes; a hung process is killed before the assertion below
                // fails.
                var exited = p.WaitForExit(300000);
                if (!exited)
                    p.Kill();
                Assert.True(exited, "the program hung");
                Assert.Equal(0, p.ExitCode);
                return output.Result;
            }
        }

        private string Draw(string relative, int width, int height, bool lines = true, ImageFormat format = null)
        {
            var path = Path.Combine(work, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Seeding with the area makes the drawing repeatable: every 50×40 image uses seed 2000
            // and gets the same lines.
            var random = new Random(width * height);
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.SteelBlue);
                // With lines false the image is one flat colour, which PNG stores very compactly.
                for (var i = 0; lines && i < 400; i++)
                    using (var pen = new Pen(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)), 2))
                        g.DrawLine(pen, random.Next(width), random.Next(height), random.Next(width), random.Next(height));
                bitmap.Save(path, format ?? ImageFormat.Png);
            }
            return path;
        }

        private static int JpegWidth(string path)
        {
            using (var image = Image.FromFile(path))
            {
                // GUIDs are compared rather than ImageFormat objects, so the check does not depend
                // on which instance RawFormat returns.
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                return image.Width;
            }
        }

        /// <summary>
        /// Outputs sit flat in the working folder, so images/sub/small.png yields small.jpg.
        /// </summary>
        private string Output(string name) => Path.Combine(work, name);

        public void Dispose()
        {
            // Guarded because a test can fail before anything has been created.
            if (Directory.Exists(work))
                Directory.Delete(work, true);
        }

        [Fact]
        public void MissingImagesFolderEndsSilently()
        {
            Directory.CreateDirectory(work);
            // With no images folder the program prints nothing, not even the closing line, and
            // creates nothing.
            Assert.Equal("", Run(work));
            Assert.Empty(Directory.GetFileSystemEntries(work));
        }

        [Fact]
        public void CopiesThroughThenSkipsExistingOutputs()
        {
            var keep = Draw("images/keep-n.png", 50, 40);
            var up = Draw("images/UP.JPG", 50, 40, format: ImageFormat.Jpeg);
            var notes = Path.Combine(work, "images", "notes.txt");
            File.WriteAllText(notes, "notes");

            var output = Run(work);
            Assert.Contains("images/keep-n.png\t-n后缀，不压缩，直接复制", output);
            Assert.Contains("images/notes.txt的文件后缀不被支持，不压缩，直接复制", output);
            Assert.Contains("images/UP.JPG的文件后缀不被支持，不压缩，直接复制", output);
            Assert.EndsWith(Closing + "\n", output);
            // Files that are not converted are copied byte for byte under a .jpg name, and the
            // stem keeps its case, as UP.JPG becomes UP.jpg.
            Assert.Equal(File.ReadAllBytes(keep), File.ReadAllBytes(Output("keep-n.jpg")));
            Assert.Equal(File.ReadAllBytes(notes), File.ReadAllBytes(Output("notes.jpg")));
            Assert.Equal(File.ReadAllBytes(up), File.ReadAllBytes(Output("UP.jpg")));

            // Replacing one output lets the second run show that existing outputs are left as they
            // are and not reported.
            File.WriteAllText(Output("notes.jpg"), "earlier");
            Assert.Equal(Closing + "\n", Run(work));
            Assert.Equal("earlier", File.ReadAllText(Output("notes.jpg")));
        }

        [Fact]
        public void ConvertsAndResizesWideImages()
        {
            var wide = Draw("images/wide.png", 1500, 400);
            var small = Draw("images/sub/small.png", 400, 300);
            // This shares the output name wide.jpg; the assertion below expects the 1500-pixel
            // source's result.
            Draw("images/sub/wide.png", 300, 200);

            Run(work);
            // 1500 pixels shrinks to 1080, while 400 is below that and stays unchanged.
            Assert.Equal(1080, JpegWidth(Output("wide.jpg")));
            Assert.Equal(400, JpegWidth(Output("small.jpg")));
            Assert.True(new FileInfo(Output("wide.jpg")).Length < new FileInfo(wide).Length);
            Assert.True(new FileInfo(Output("small.jpg")).Length < new FileInfo(small).Length);
        }

        [Fact]
        public void KeepsSourceWhenConversionDoesNotPay()
        {
            var flat = Draw("images/flat.png", 100, 100, lines: false);

            // A flat 100×100 PNG is expected to beat its JPEG, so the source is copied instead.
            Assert.Contains("flat.jpg\t转换后没有比源文件小", Run(work));
            Assert.Equal(File.ReadAllBytes(flat), File.ReadAllBytes(Output("flat.jpg")));
        }

        [Fact]
        public void ReportsFailedConversion()
        {
            Draw("images/pic.bmp", 60, 40, format: ImageFormat.Bmp);

            Assert.Contains("images/pic.bmp转换失败", Run(work));
            // A failed conversion leaves no output at all.
            Assert.False(File.Exists(Output("pic.jpg")));
        }

        [Fact]
        public void ResizesToConfiguredMaxWidth()
        {
            Draw("images/mid.png", 1000, 500);
            // The copy sits next to its own .config file, which mono's configuration system reads
            // for this executable.
            var exe = Path.Combine(work, "CompressImagesFromDir.exe");
            File.Copy(BuiltExe, exe);
            // A shell that first writes more to standard error than a pipe holds.
            var noisyBash = Path.Combine(work, "noisy-bash");
            // The script writes 200000 zero bytes to standard error, then runs bash with the same
            // arguments.
            File.WriteAllText(noisyBash, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\nexec bash \"$@\"\n");
            Process.Start("chmod", "+x " + noisyBash).WaitForExit();
            // A maximum width of 800 should turn 1000×500 into 800×400, keeping the 2:1 ratio.
            File.WriteAllText(exe + ".config", "<configuration><appSettings>" +
                "<add key=\"ImagesDir\" value=\"\" /><add key=\"ImageMaxWidth\" value=\"800\" />" +
                "<add key=\"BashPath\" value=\"" + noisyBash + "\" /></appSettings></configuration>");

            Run(work, exe);
            using (var image = Image.FromFile(Output("mid.jpg")))
                Assert.Equal(new Size(800, 400), image.Size);
        }
    }
}
