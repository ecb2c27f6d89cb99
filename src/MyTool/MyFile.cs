/*
 * File helpers that read lines and key=value configuration, with or without [Section] headers,
 * write text or bytes, copy directory trees and clean file names. The sectioned reader builds on
 * ReadLines. SaveMapToFile writes the flat layout that ReadKeyValuesFromConfig parses. The line
 * and config readers return an empty result for a missing file and null when reading throws.
 * ReadFile returns null for a missing path, while the write, copy and byte helpers let exceptions
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace MyTool
{
    public class MyFile
    {
       // 返回的字典：{ SectionName：{KeyName：KeyValue，K:V..},SectionName2: .. } 
        public static Dictionary<string,Dictionary<string,string>> ReadKeyDicValuesFromConfig(string path)
        {
            List<string> lines = ReadLines(path, "//"); // 排除注释行
            // ReadLines gives null only when reading throws; a missing file gives an empty list
            // and so an empty map.
            if (lines == null)
                return null;
            var haveSectionFlag = false;
            // A header must fill the whole line, e.g. "[Db]"; leading spaces or "[My Db]" do not
            // match and the line is treated as an ordinary line.
            var sectionRegex = new Regex(@"^\[([\w]+)\]$");
            // The key pattern is not anchored at the start and needs word characters directly
            // before '=': "port=8010" gives port→8010, while "port = 8010" matches nothing and is
            // skipped.
            var keyRegex = new Regex(@"([\w]+)=(.*)$");
            string sectionName = null;
            var allMap = new Dictionary<string, Dictionary<string, string>>();
            for (var i = 0;i < lines.Count;i ++)
            {
                // Pairs before the first header are ignored because haveSectionFlag is still
                // false; a repeated header reopens the existing section instead of replacing it.
                if (sectionRegex.IsMatch(lines[i]))
                {
                    haveSectionFlag = true;
                    sectionName = sectionRegex.Match(lines[i]).Groups[1].Value;
                    if (!allMap.ContainsKey(sectionName))
                    {
                        allMap.Add(sectionName, new Dictionary<string, string>());
                    }

                }
                else if (haveSectionFlag && keyRegex.IsMatch(lines[i]))
                 {
                    var m = keyRegex.Match(lines[i]).Groups;
                    // Within a section the first occurrence of a key wins and later duplicates are
                    // dropped.
                    if (!allMap[sectionName].ContainsKey(m[1].Value))
                    {
                        allMap[sectionName].Add(m[1].Value, m[2].Value);
                    }
                }
            }
            return allMap;
        }
        // 返回的字典：{ KeyName：KeyValue，K:V..}
        public static Dictionary<string, string> ReadKeyValuesFromConfig(string path)
        {

            // Flat reader: the map stays empty when the file does not exist, and null is returned
            // if reading throws.
            Dictionary<string, string> allMap = new Dictionary<string, string>();
            try
            {
                if (File.Exists(path))
                {

                    StreamReader sr = new StreamReader(path, Encoding.Default);
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {

                        // Only lines beginning exactly with "//" count as comments; indented ones
                        // are still parsed.
                        if (line.StartsWith("//"))
                        {
                            continue;
                        }
                        if (line.IndexOf('=') < 0)
                        {
                            continue;
                        }
                        // The key is the text before the first '=' and the value is everything
                        // after it, neither trimmed, so "a=b=c" gives a→"b=c"; a later duplicate
                        // key overwrites the earlier value.
                        string[] strs = line.Split('=');
                        string value = line.Substring(line.IndexOf('=') + 1);
                        if (allMap.ContainsKey(strs[0]))
                        {
                            allMap[strs[0]] = value;
                        }
                        else
                        {
                            allMap.Add(strs[0], value);
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception)
            {
                return null;
            }
            return allMap;
        }
        public static List<string> ReadLines(string path, string noteFlag = null, bool noBlankLine = true)
        {
            List<string> allLines = new List<string>();
            try
            {
                // A missing file yields an empty list rather than null; null signals that opening
                // or reading threw.
                if (File.Exists(path))
                {
                    StreamReader sr = new StreamReader(path, Encoding.Default);
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // 如果传入的参数指示去掉某标记行：
                        if (noteFlag != null && line.StartsWith(noteFlag))
                            continue;
                        // 如果传入的参数指示去掉空行： 
                        if (noBlankLine && line.Trim().Length == 0)
                            continue;
                        allLines.Add(line);
                    }
                    sr.Close();

                }
            }
            catch (Exception)
            {
                return null;
            }
            return allLines;
        }
        public static void openFolder(string path)
        {
            // Passes path to Windows Explorer as its argument and returns without waiting for it.
            System.Diagnostics.Process.Start("explorer.exe", path);
        }

        public static void Write(string path, string txt, bool append, Encoding encoding)
        {
            // append=false replaces any existing content; true adds to the end of the file.
            StreamWriter sw = new StreamWriter(path, append, encoding);
            sw.Write(txt);
            sw.Flush();
            sw.Close();
        }
        public static void CreateFolderIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        public static void WriteLog(string msg)
        {
            // The relative name puts the log in the process's current working directory; each
            // entry is local time, ">>", the message and CRLF.
            Write("log.txt", DateTime.Now.ToString() + ">>" + msg + "\r\n", true, Encoding.Default);
        }
        public static string ReadFile(string path, Encoding encoding=null)
        {
            if (encoding == null)
                encoding = Encoding.Default; // 没有给编码方式，就默认为系统的默认编码方式
            // Returns null for a null or missing path; errors while reading still throw.
            if (path != null && File.Exists(path))
            {
                StreamReader sr = new StreamReader(path, encoding);
                string content = sr.ReadToEnd();
                sr.Close();
                return content;
            }
            return null;
        }
        public static string ReplaceFileNameSpecailChar(string fileName, string replaceChar = "_")
        {
            if (fileName == null || replaceChar == null)
                return fileName;
            // Each of : ; / \ | , * ? " < > is replaced on its own, e.g. "a:b?c" becomes "a_b_c".
            Regex regex = new System.Text.RegularExpressions.Regex(@"\:|\;|\/|\\|\||\,|\*|\?|\""|\<|\>");
            return regex.Replace(fileName, replaceChar);
        }
        public static bool IsExist(string fileName)
        {
            if (fileName == null)
                return false;
            return File.Exists(fileName);
        }
        public static void SaveMapToFile(Dictionary<string, string> map, string fileName)
        {
            if (map == null || fileName == null)
                return;
            StringBuilder sb = new StringBuilder();
            string KVSplit = "=";
            string KVPair_Split = "\r\n";
            foreach (var k in map.Keys)
            {
                sb.Append(k);
                sb.Append(KVSplit);
                sb.Append(map[k]);
                sb.Append(KVPair_Split);
            }
            // Writes one key=value line per entry, separated by CRLF, in UTF-8, overwriting the
            // file.
            MyFile.Write(fileName, sb.ToString(), false, Encoding.UTF8);
        }
        public static void Delete(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        public static void CopyDirectory(string srcdir, string dstdir, bool overwrite = false)
        {
            if (!Directory.Exists(dstdir)) Directory.CreateDirectory(dstdir); // Create directories for all files.
            foreach (string file in Directory.GetFiles(srcdir)) // Copy all source files into the new location.
                File.Copy(file, Path.Combine(dstdir, Path.GetFileName(file)), overwrite);
            // Recursion recreates every subdirectory under dstdir by its own name; with overwrite
            // false, File.Copy throws when a target file already exists.
            foreach (string dir in Directory.GetDirectories(srcdir)) CopyDirectory(dir, Path.Combine(dstdir, Path.GetFileName(dir)), overwrite);
        }
        public static byte[] ReadBytes(string filename)
        {
            FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryReader binFile = new BinaryReader(fileStream);//创建文本阅读器
            uint MaxFileSize = 0x7fffffff;
            uint fileSize = (uint)fileStream.Length;
            // 0x7fffffff is int.MaxValue, the largest count BinaryReader.ReadBytes accepts, so
            // larger sizes are rejected.
            if (fileSize > MaxFileSize)
            {
                binFile.Close();
                throw new Exception("File length is too long,please use other method to read!");
            }
            byte[] bytes = binFile.ReadBytes((int)fileSize);
            binFile.Close();
            fileStream.Close();
            return bytes;
        }
        public static void Write(string filename, byte[] bytes)
        {
            //在当前目录下创建文件，并得到文件流
            FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
            // FileMode.Create truncates an existing file before the bytes are written.
            BinaryWriter binFile = new BinaryWriter(fileStream);//创建文本编写器
            binFile.Write(bytes);
            binFile.Close();
            fileStream.Close();
        }
    }
}
