/*
 * Asks at the console for a mode, a target, a file pattern, an extension and a password, then
 * encrypts or decrypts either one file or the matching files of a folder, optionally including
 * subfolders. Main holds two local functions, FileEncrypt and FileDecrypt, which share the entered
 * extension and return true only once the output is written and the source file deleted. Main
 * counts those successes and gathers folder-mode paths in Results. Each encrypted file holds a
 * 16-byte salt, a 16-byte IV, then AES-CBC ciphertext of Deflate-compressed content. A results.txt
 * is written afterwards, beside the file or inside the folder.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.IO.Compression;
namespace 暗号化くん
{
    class Program
    {
        static void Main()
        {
            // Each mode answer is compared as the exact string "1" or "2"; any other answer
            // matches no branch below, so nothing is processed for it.
            Console.Write("暗号化:1 復号化:2 :");
            string Mode1 = Console.ReadLine();
            Console.Write("ファイル:1 フォルダー:2 :");
            string Mode2 = Console.ReadLine();
            Console.Write("ファイル名またはフォルダー名 :");
            // Every double quote is removed from the entered path, so a quoted path such as "C:\my
            // dir" is used as C:\my dir.
            string Path = Console.ReadLine().Replace(@"""", "");
            Console.Write("処理するファイル名のワイルドカード :");
            string Wildcard = Console.ReadLine();
            Console.Write("処理するファイルの拡張子 :");
            string ExtString = Console.ReadLine();
            Console.Write("パスワード :");
            string password = Console.ReadLine();
            // These are changed only by the branches below, after a helper returns true.
            int count = 0;
            string Results = "";
            bool FileEncrypt(string FilePath, string Password)
            {
                int readSize;
                // The source is copied in 4 KB chunks, e.g. a 10,000-byte file is read as 4096,
                // 4096 and 1808 bytes before Read returns 0.
                byte[] buff = new byte[1024 * 4];
                // The output is the input path plus ExtString, whether FilePath is absolute or
                // relative, e.g. "a.txt" with ".enc" gives "a.txt.enc".
                // FileDecrypt undoes this by dropping the last extension.
                using (var outFile = new FileStream(FilePath + ExtString, FileMode.Create, FileAccess.Write))
                {
                    using (var aes = new AesManaged())
                    {
                        // Both sizes are 128 bits, which is why the key is GetBytes(16) and the IV
                        // written to the header is 16 bytes.
                        aes.KeySize = aes.BlockSize = 128;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        // With an int argument the class makes a random 16-byte salt, so the same
                        // file and password give a different key each time. The salt goes into the
                        // header so FileDecrypt can derive the same key. Both sides rely on the
                        // class's default iteration count and hash, so they must change together.
                        var keyGen = new Rfc2898DeriveBytes(Password, 16);
                        var salt = keyGen.Salt;
                        var key = keyGen.GetBytes(16);
                        aes.Key = key;
                        // A fresh random IV is made per file and stored after the salt.
                        aes.GenerateIV();
                        var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                        using (var cs = new CryptoStream(outFile, encryptor, CryptoStreamMode.Write))
                        {
                            // The salt and IV are written straight to outFile, not through cs, so
                            // the 32-byte header stays unencrypted. This works only because
                            // nothing has passed through cs yet.
                            outFile.Write(salt, 0, 16);
                            outFile.Write(aes.IV, 0, 16);
                            // Disposal runs inside out: the Deflate stream flushes its last block
                            // into cs, cs then writes the final padded block, then the file
                            // closes. Closing outFile earlier would cut off the ciphertext.
                            using (var deflateStream = new DeflateStream(cs, CompressionMode.Compress))
                            using (var inFile = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                            {
                                while ((readSize = inFile.Read(buff, 0, 1024 * 4)) > 0)
                                {
                                    deflateStream.Write(buff, 0, readSize);
                                }
                            }
                        }
                    }
                }
                // The original is deleted only after the using blocks have closed a complete
                // encrypted copy.
                try
                {
                    var oldFileInfo = new FileInfo(FilePath);
                    // The read-only flag is cleared first because FileInfo.Delete throws on a
                    // read-only file.
                    if ((oldFileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        oldFileInfo.Attributes = FileAttributes.Normal;
                    }
                    oldFileInfo.Delete();
                }
                catch (Exception)
                {
                    // If the original cannot be deleted, the new encrypted copy is removed
                    // instead, so the file is left only in its original form and is not counted.
                    var ErrorFileInfo = new FileInfo(FilePath + ExtString);
                    if ((ErrorFileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        ErrorFileInfo.Attributes = FileAttributes.Normal;
                    }
                    ErrorFileInfo.Delete();
                    return false;
                }
                // Callers count and log the file only when this returns true.
                return true;
            }
            bool FileDecrypt(string FilePath, string Password)
            {
                int readSize;
                byte[] buff = new byte[1024 * 4];
                // GetExtension returns the last extension with its dot, and the comparison ignores
                // case. For example, "a.txt.ENC" gives ".ENC", which matches ".enc". So ExtString
                // must include the dot for anything to match. Files that don't match are skipped
                // quietly, so a folder run passes over unencrypted files.
                if (String.Compare(System.IO.Path.GetExtension(FilePath), ExtString, true)!=0)
                {
                    return false;
                }
                // The output name drops only the last extension, so "a.txt.enc" is restored as
                // "a.txt". The data goes to a temporary file beside it first, which replaces an
                // existing file with that name only after decryption finished without an exception.
                string OutPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath), System.IO.Path.GetFileNameWithoutExtension(FilePath));
                // The temporary file has a random name in the same folder as the source.
                string TempPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath), System.IO.Path.GetRandomFileName());
                try
                {
                    using (var outFile = new FileStream(TempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        using (var inFile = new FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            using (var aes = new AesManaged())
                            {
                                aes.BlockSize = 128;
                                aes.KeySize = 128;
                                aes.Mode = CipherMode.CBC;
                                aes.Padding = PaddingMode.PKCS7;
                                // The header is read in the same order FileEncrypt wrote it: salt
                                // first, then IV.
                                var salt = new byte[16];
                                inFile.Read(salt, 0, 16);
                                var iv = new byte[16];
                                inFile.Read(iv, 0, 16);
                                aes.IV = iv;
                                // The stored salt and the class defaults give the same key as at
                                // encryption when the password is the same.
                                var keyGen = new Rfc2898DeriveBytes(Password, salt);
                                var key = keyGen.GetBytes(16);
                                aes.Key = key;
                                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                                // inFile is now past the 32-byte header, so cs decrypts only the
                                // ciphertext. A wrong key usually fails on the padding or the
                                // Deflate data and lands in the catch below.
                                using (var cs = new CryptoStream(inFile, decryptor, CryptoStreamMode.Read))
                                using (var deflateStream = new DeflateStream(cs, CompressionMode.Decompress))
                                {
                                    while ((readSize = deflateStream.Read(buff, 0, 1024 * 4)) > 0)
                                    {
                                        outFile.Write(buff, 0, readSize);
                                    }
                                }
                            }
                        }
                    }
                }
                // A wrong password or a damaged file leaves the encrypted file and any existing
                // output as they were, and the run goes on with the next file.
                catch (Exception)
                {
                    File.Delete(TempPath);
                    return false;
                }
                // The true argument lets the move overwrite an existing file at OutPath.
                File.Move(TempPath, OutPath, true);
                var oldFileInfo = new FileInfo(FilePath);
                if ((oldFileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    oldFileInfo.Attributes = FileAttributes.Normal;
                }
                oldFileInfo.Delete();
                return true;
            }
            if (Mode1 == "1")
            {
                Results += "モード :暗号化\n";
            }
            else if (Mode1 == "2")
            {
                Results += "モード :復号化\n";
            }
            // A fixed eight asterisks are logged, so not even the password's length is recorded.
            Results += "パスワード :********\n";
            if (Mode2 == "2")
            {
                // This question is asked only in folder mode; "1" searches all subdirectories.
                Console.Write("サブディレクトリを含みますか? はい:1 いいえ:2 :");
                string Mode3 = Console.ReadLine();
                if (Mode1=="1")
                {
                    Console.Write("暗号化するファイルの容量上限(MB) :");
                    // Megabytes are decimal, e.g. 2.5 becomes 2,500,000 bytes. double.Parse throws
                    // if the answer is not a number.
                    double filelimit = double.Parse(Console.ReadLine()) * 1000000;
                    if (Mode3 == "1")
                    {
                        foreach (string value in Directory.GetFiles(Path, Wildcard, System.IO.SearchOption.AllDirectories))
                        {
                            // The comparison is strict, so a file of exactly the limit is skipped.
                            // Because && short-circuits, files over the limit never reach
                            // FileEncrypt.
                            if (new System.IO.FileInfo(value).Length < filelimit && FileEncrypt(value, password))
                            {
                                Results += value + "\n";
                                count++;
                                // After each success the console is cleared and only the running
                                // count is shown.
                                Console.Clear();
                                Console.WriteLine(count);
                            }
                        }
                        Console.WriteLine(count.ToString() + "個のファイルを暗号化しました。");
                    }
                    else if (Mode3 == "2")
                    {
                        foreach (string value in Directory.GetFiles(Path, Wildcard))
                        {
                            if (new System.IO.FileInfo(value).Length < filelimit && FileEncrypt(value, password))
                            {
                                Results += value + "\n";
                                count++;
                                Console.Clear();
                                Console.WriteLine(count);
                            }
                        }
                        Console.WriteLine(count.ToString() + "個のファイルを暗号化しました。");
                    }
                }
                else if (Mode1 == "2")
                {
                    if (Mode3 == "1")
                    {
                        // Decryption has no size limit; every match is passed on, and FileDecrypt
                        // filters by extension.
                        foreach (string value in Directory.GetFiles(Path, Wildcard, System.IO.SearchOption.AllDirectories))
                        {
                            if (FileDecrypt(value, password))
                            {
                                Results += value + "\n";
                                count++;
                                Console.Clear();
                                Console.WriteLine(count);
                            }
                        }
                        Console.WriteLine(count.ToString() + "個のファイルを復号化しました。");
                    }
                    else if (Mode3 == "2")
                    {
                        foreach (string value in Directory.GetFiles(Path, Wildcard))
                        {
                            if (FileDecrypt(value, password))
                            {
                                Results += value + "\n";
                                count++;
                                Console.Clear();
                                Console.WriteLine(count);
                            }
                        }
                        Console.WriteLine(count.ToString() + "個のファイルを復号化しました。");
                    }
                }
            }
            else if (Mode2 == "1")
            {
                if (Mode1 == "1")
                {
                    // In single-file mode only count changes; no path is added to Results.
                    if (FileEncrypt(Path, password))
                    {
                        count++;
                    }
                    Console.WriteLine(count.ToString() + "個のファイルを暗号化しました。");
                }
                else if (Mode1 == "2")
                {
                    if (FileDecrypt(Path, password))
                    {
                        count++;
                    }
                    Console.WriteLine(count.ToString() + "個のファイルを復号化しました。");
                }
            }
            // For a single file, results.txt is written in the file's folder and replaces any
            // earlier one.
            if (Mode2 == "1")
            {
                Encoding encoding = System.Text.Encoding.GetEncoding("UTF-8");
                System.IO.StreamWriter file = new System.IO.StreamWriter(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), "results.txt"), false, encoding);
                file.WriteLine(Results);
                file.Close();
            }
            else if (Directory.Exists(Path) == true)
            {
                Encoding encoding = System.Text.Encoding.GetEncoding("UTF-8");
                System.IO.StreamWriter file = new System.IO.StreamWriter(System.IO.Path.Combine(Path, "results.txt"), false, encoding);
                file.WriteLine(Results + "\n" + count.ToString() + "個のファイルを処理しました。");
                file.Close();
            }
            // The program waits for a key before ending, so the counts stay on screen.
            Console.ReadKey();
        }
    }
}
