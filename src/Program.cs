/*
 * Reads folder, width, quality and bash-path settings, using defaults when a setting is blank, and
 * walks the images folder recursively. Images are split into a batch that needs resizing and a
 * batch that does not. Other files are copied straight to "<base name>.jpg" in the working
 * directory. Each batch becomes one squoosh CLI mozjpeg command, and the commands run through bash
 * via ExecuteOutCmd. Afterwards each queued image's output is checked, and the source is copied
 * over any output that is missing a size gain.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace CompressImagesFromDir
{
    class Program
    {
        /// <summary>
        /// Read once when the type initializes and kept as strings; a missing key gives null, which
        /// Main replaces with a default before any use.
        /// </summary>
        private static string imagesDir = ConfigurationManager.AppSettings["ImagesDir"];
        private static string imageMaxWidth= ConfigurationManager.AppSettings["ImageMaxWidth"];
        private static string imageQuality = ConfigurationManager.AppSettings["ImageQuality"];
        private static string bashPath = ConfigurationManager.AppSettings["BashPath"];

        static void Main(string[] args)
        {

            if (string.IsNullOrWhiteSpace(imagesDir))
                imagesDir = "images";
            if (string.IsNullOrWhiteSpace(imageMaxWidth))
                imageMaxWidth = "1080";
            if (string.IsNullOrWhiteSpace(imageQuality))
                imageQuality = "60";
            if (string.IsNullOrWhiteSpace(bashPath))
                bashPath = @"C:\Program Files\Git\git-bash.exe";

            // A missing folder ends the run at once, with no message and no key prompt.
            if (!Directory.Exists(imagesDir))
                return;

            var needResizeFiles = new List<string>();
            var noResizeFiles = new List<string>();


            // Enumerated lazily, so files are visited while the loop runs.
            var files = Directory.EnumerateFiles(imagesDir, "*", SearchOption.AllDirectories);
            var fileList = new List<string>();
            foreach (var path in files)
            {
                var name = Path.GetFileNameWithoutExtension(path);

                // The output path is only the base name plus ".jpg", resolved against the working
                // directory, so files from different subfolders with the same base name map to one
                // output and only the first is handled: a name already taken by an image queued for
                // conversion counts as an existing output.
                FileInfo outputFile = new FileInfo(name + ".jpg");
                if (outputFile.Exists || fileList.Any(f => Path.GetFileNameWithoutExtension(f) == name))
                {
                    continue;
                }

                // The test is on the base name without extension, so "photo-n.png" is copied
                // unchanged to "photo-n.jpg".
                if (name.EndsWith("-n"))
                {
                    File.Copy(path, outputFile.FullName);
                    Console.WriteLine(path + "\t-n后缀，不压缩，直接复制");
                    continue;
                }


                // The match is case-sensitive, so "A.JPG" is not queued and falls through to the
                // plain copy below.
                if (path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".png") || path.EndsWith(".bmp"))
                {
                    // The image is decoded only to read its width, and disposed before the next
                    // file. int.Parse throws here if ImageMaxWidth is not an integer.
                    var img = Image.FromFile(path);
                    // Only images wider than ImageMaxWidth go into the resize batch.
                    if (img.Width > int.Parse(imageMaxWidth))
                    {
                        needResizeFiles.Add(path);
                    }
                    else
                    {
                        noResizeFiles.Add(path);
                    }
                    img.Dispose();
                    // Every queued image is listed here, which feeds both the duplicate-name test
                    // above and the check loop after conversion.
                    fileList.Add(path);
                    continue;
                }
                File.Copy(path, outputFile.FullName);
                Console.WriteLine(path + "的文件后缀不被支持，不压缩，直接复制");
            }
            // 需要压缩的图片：指文件格式是jpg或png等格式，且尺寸较大的文件。

            List<string> cmds = new List<string>();

            // Doubled braces give literal JSON braces in the interpolated string, and each \""
            // gives \" so the quotes survive the double-quoted bash -c argument. The quality value
            // is inserted as given.
            var cmdStart = $@" npx @squoosh/cli --mozjpeg '{{\""quality\"":{imageQuality},\""baseline\"":false,\""arithmetic\"":false,\""progressive\"":true,\""optimize_coding\"":true,\""smoothing\"":0,\""color_space\"":3,\""quant_table\"":3,\""trellis_multipass\"":false,\""trellis_opt_zero\"":false,\""trellis_opt_table\"":false,\""trellis_loops\"":1,\""auto_subsample\"":true,\""chroma_subsample\"":2,\""separate_chroma_quality\"":false,\""chroma_quality\"":75}}' ";

            if (needResizeFiles.Any())
            {
                // Each path is wrapped in single quotes, and an inner quote becomes '\'', so
                // O'Neil.png becomes 'O'\''Neil.png'.
                var cmd1 = cmdStart + $@" --resize '{{\""enabled\"":true,\""width\"":{imageMaxWidth},\""method\"":\""lanczos3\"",\""fitMethod\"":\""stretch\"",\""premultiply\"":true,\""linearRGB\"":true}}' " + string.Join(" ", needResizeFiles.Select(s => "'" + s.Replace("'", @"'\''") + "'"));
                cmds.Add(cmd1);
            }
            if (noResizeFiles.Any())
            {
                var cmd2 = cmdStart + string.Join(" ", noResizeFiles.Select(s => "'" + s.Replace("'", @"'\''") + "'"));
                cmds.Add(cmd2);
            }

            if (cmds.Any())
            {
                StringBuilder argsBuilder = new StringBuilder();
                argsBuilder.Append(@"-c """);
                // With && the second batch runs only if the first command exits with success.
                argsBuilder.Append(string.Join(@"&&", cmds));
                argsBuilder.Append(@"""");
                // The returned standard output is not used.
                ExecuteOutCmd(argsBuilder.ToString(), bashPath);
            }

            foreach (var path in fileList)
            {
                var name = Path.GetFileNameWithoutExtension(path);
                FileInfo outputFile = new FileInfo(name + ".jpg");
                if (!outputFile.Exists)
                {
                    Console.WriteLine(path + "转换失败");
                    continue;
                }
                FileInfo sourceFile = new FileInfo(path);
                // If the source is 200 KB and the output 250 KB, the source bytes overwrite the
                // output. A PNG source then leaves PNG data under the .jpg name.
                if (outputFile.Length >= sourceFile.Length)
                {
                    Console.WriteLine(outputFile.Name + "\t转换后没有比源文件小，因此删除转换后的文件，直接复制源文件");
                    sourceFile.CopyTo(outputFile.FullName, true);
                    continue;
                }
            }

            Console.WriteLine("按任意键退出。");
            // ReadKey throws when console input is redirected, and the empty catch lets the
            // program end normally in that case.
            try
            {
                Console.ReadKey();
            }
            catch { }
        }

        /// <summary>
        /// Starts the application with the argument string, sends "exit" on its input, and returns
        /// everything it wrote to standard output once it has exited. No ErrorDataReceived handler
        /// is attached, so standard error lines are dropped.
        /// </summary>
        public static string ExecuteOutCmd(string argument, string application)
        {
            using (Process p = new Process())
            {
                p.StartInfo.Arguments = argument;
                p.StartInfo.FileName = application;
                //不使用操作系统的默认方法来执行
                p.StartInfo.UseShellExecute = false;
                //向Process传出输入流
                p.StartInfo.RedirectStandardInput = true;
                //向process取出输出流
                p.StartInfo.RedirectStandardOutput = true;
                //取出错误消息
                p.StartInfo.RedirectStandardError = true;
                //不显示命令行窗口
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // Standard error is read in the background, so a converter that writes much to it
                // cannot fill the pipe and block.
                p.BeginErrorReadLine();
                p.StandardInput.AutoFlush = true;
                // Standard output is read to its end before WaitForExit, so a full output pipe
                // cannot stall the child while the parent is waiting.
                p.StandardInput.WriteLine("exit");
                //获取输出信息
                string output = p.StandardOutput.ReadToEnd();
                //等待程序执行完退出进程
                p.WaitForExit();
                p.Close();
                return output;
            }
        }
    }
}
