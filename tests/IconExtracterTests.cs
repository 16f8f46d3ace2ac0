/*
 * Runs IconExtracter.exe under mono against files in a fresh temporary folder, then checks its
 * exit code, the JSON map it writes and the icon files that map points to. The input is a JSON
 * file with a list of paths and an icon folder, and the program is given that file and an output
 * path.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class IconExtracterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder under
        /// the temp path.
        /// </summary>
        private readonly string m_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [Fact]
        public void SavesTheIconOfEachListedFileThatExists()
        {
            string first = Path.Combine(m_dir, "first.txt");
            string second = Path.Combine(m_dir, "second.dat");
            File.WriteAllText(first, "");
            File.WriteAllText(second, "");
            string input = Path.Combine(m_dir, "input.json");
            string output = Path.Combine(m_dir, "output.json");
            // A path that doesn't exist sits between two that do, so the map is expected to skip
            // it and keep the others in order: first, then second.
            File.WriteAllText(input, new JObject
            {
                ["list"] = new JArray(first, Path.Combine(m_dir, "missing.txt"), second),
                ["output"] = Path.Combine(m_dir, "icons"),
            }.ToString());

            Assert.Equal(0, Programs.Run("IconExtracter.exe", out _, input, output));

            JArray map = (JArray)JObject.Parse(File.ReadAllText(output))["iconCache"];
            Assert.Equal(new[] { first, second }, new[] { (string)map[0]["executable"], (string)map[1]["executable"] });
            foreach (JToken entry in map)
            {
                // An icon file: its header, then one image whose length and offset end its entry.
                byte[] icon = File.ReadAllBytes((string)entry["icon"]);
                Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0 }, icon.Take(6));
                // Size plus offset equal to the file length means the one image ends exactly where
                // the file does.
                Assert.Equal(icon.Length, BitConverter.ToInt32(icon, 18) + BitConverter.ToInt32(icon, 14));
            }
        }

        [Fact]
        public void MissingArgumentsOrInputFileExitWithOneAndWriteNothing()
        {
            string output = Path.Combine(m_dir, "output.json");

            // First an input file that doesn't exist, then only one argument; both must exit with
            // 1 and neither may create the output file.
            Assert.Equal(1, Programs.Run("IconExtracter.exe", out _, Path.Combine(m_dir, "missing.json"), output));
            Assert.Equal(1, Programs.Run("IconExtracter.exe", out _, output));
            Assert.False(File.Exists(output));
        }
    }
}
