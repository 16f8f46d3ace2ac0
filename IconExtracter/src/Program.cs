/*
 * Reads a JSON file that lists files and names an output folder, saves each listed file that
 * exists with its associated icon there as a PNG-based .ico, and writes a JSON map of file paths
 * to icon paths to the second argument. Returns 0 on success and 1 when arguments or the input
 * file are missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;

namespace IconExtracter {
  class Program {
    static int Main(string[] args) {
      if (args.Length < 2) {
        return 1;
      }

      var inputFile = args[0];
      var outputFile = args[1];
      var assocIcons = new List<object>();
      if (File.Exists(inputFile)) {
        try {
          var input = File.ReadAllText(inputFile);
          var inputData = JsonConvert.DeserializeAnonymousType(input,
              new {
                list = new List<string>(),
                output = "",
              });
          // A missing "list" deserializes to null, so it falls back to an empty list and an empty
          // iconCache is still written.
          foreach (var i in inputData.list ?? new List<string>()) {
            if (File.Exists(i)) {
              var icon = Icon.ExtractAssociatedIcon(i);
              var bitmap = icon.ToBitmap();
              if (!Directory.Exists(inputData.output)) {
                Directory.CreateDirectory(inputData.output);
              }

              var outputIcon = Path.Combine(inputData.output, Path.GetFileNameWithoutExtension(i) + ".ico");
              // An icon file holding the bitmap as one 32-bit PNG image: the 6-byte header, then
              // one 16-byte entry that ends with the image's length and its offset of 22.
              using (var png = new MemoryStream())
              using (var writer = new BinaryWriter(File.Create(outputIcon))) {
                // The PNG is encoded first so that its length is known before the directory entry
                // is written.
                bitmap.Save(png, ImageFormat.Png);
                writer.Write(new byte[] { 0, 0, 1, 0, 1, 0, (byte)bitmap.Width, (byte)bitmap.Height, 0, 0, 1, 0, 32, 0 });
                writer.Write((int)png.Length);
                writer.Write(22);
                writer.Write(png.ToArray());
              }

              bitmap.Dispose();
              icon.Dispose();

              assocIcons.Add(new {
                executable = i,
                icon = outputIcon,
              });
            }
          }

          var outdata = JsonConvert.SerializeObject(new {
            iconCache = assocIcons
          });
          File.WriteAllText(outputFile, outdata);
          return 0;
        } catch (Exception e) {
          // FailFast ends the process at once, with the input path as its message, so Main returns
          // no exit code on this path.
          Environment.FailFast(inputFile, e);
        }
      }

      return 1;
    }
  }
}
