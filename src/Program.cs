/*
 * Mirrors the project tree in the current directory into GitHub\<folder name> beneath it,
 * encrypting every copied file except README.md files, and undoes this when given a password
 * argument. In mirror mode Main walks the source tree and keeps an unencrypted Compare copy of
 * each included file to detect changes by byte comparison with FileEquals. A second walk removes
 * mirror files whose source no longer exists. In decrypt mode every .crypt file below the current
 * directory is decrypted into a Restored tree.
 */
using System;
using System.IO;

using SharpAESCrypt;

namespace AppCrypt
{
    class Program
    {
        static void Main(string[] args)
        {
            string sln = "";

            // The working directory, not the executable's folder, is treated as the project root,
            // so the tool must be started from there.
            string solutionPath = Directory.GetCurrentDirectory();
            string destPath = "";
            string name = "";
            // The password file next to the executable is read before the mode is chosen, so it
            // must exist and have at least one line even when decrypting.
            string pass = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "AppCrypt.pass"))[0];



            // name keeps its leading separator and loses spaces, so "C:\Work\My Game" gives
            // "\MyGame" and destPath "C:\Work\My Game\GitHub\MyGame".
            name          = solutionPath.Substring(solutionPath.LastIndexOf(Path.DirectorySeparatorChar)).Replace(" ", "");
            destPath      = solutionPath + Path.DirectorySeparatorChar + "GitHub" + name;

            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }

            // No arguments selects mirroring; any argument selects decryption, with args[0] as the
            // password.
            if (args.Length == 0)
            {

                // Help is reached only if either path string is empty.
                if (!solutionPath.Equals("") && !destPath.Equals(""))
                {
                    Console.WriteLine("Getting FIles...");

                    string[] arrDirFil = Directory.GetFiles(solutionPath, "*.*", SearchOption.AllDirectories);

                    for (int i = 0; i < arrDirFil.Length; i++)
                    {

                        var ext = Path.GetExtension(arrDirFil[i]);
                        // dir is the folder relative to solutionPath with a trailing separator,
                        // such as "\src\bin\". Because the checks below are substring tests,
                        // "\bin" also excludes any folder whose name merely starts with "bin".
                        var dir = Path.GetDirectoryName(arrDirFil[i]).Replace(solutionPath, "") + Path.DirectorySeparatorChar;
                        var fil = arrDirFil[i];


                        bool isNew = false;

                        // Matches are plain substrings of the directory below solutionPath or of the
                        // file path, so an excluded name there skips the file. The "\GitHub" entry
                        // keeps the mirror and Compare trees, which sit inside solutionPath, from
                        // being mirrored back into themselves.
                        if (!dir.Contains(Path.DirectorySeparatorChar + ".vs") && !dir.Contains(Path.DirectorySeparatorChar + ".git") && !dir.Contains(Path.DirectorySeparatorChar + ".github") && !dir.Contains(Path.DirectorySeparatorChar + "bin") && !dir.Contains(Path.DirectorySeparatorChar + "obj") && !dir.Contains(Path.DirectorySeparatorChar + "Binaries") && !dir.Contains(Path.DirectorySeparatorChar + "Build") && !dir.Contains(Path.DirectorySeparatorChar + "Intermediate") && !dir.Contains(Path.DirectorySeparatorChar + "Saved") && !dir.Contains(Path.DirectorySeparatorChar + "GitHub") && !dir.Contains(Path.DirectorySeparatorChar + "Backups") && !dir.Contains(Path.DirectorySeparatorChar + "AppData") && !dir.Contains(Path.DirectorySeparatorChar + "NoCrypt") && !dir.Contains(Path.DirectorySeparatorChar + "WindowsNoEditor") && !dir.Contains(Path.DirectorySeparatorChar + "node_modules")
                            && !ext.Contains(".sdf") && !ext.Contains(".crypt") && !fil.Contains("desktop.ini") && !fil.Contains("AppCrypt.exe") && !fil.Contains("SharpAESCrypt.dll") && !fil.Contains(".VC.db") && !fil.Contains(".VC.opendb") && !fil.Contains("AppCrypt.")
                        )
                        {
                            // destDir1 ends in a separator and destDir2 does not, which is why
                            // destFil1 and destFil2 are joined differently.
                            string destDir1 = Path.GetDirectoryName(arrDirFil[i]).Replace(solutionPath, destPath) + Path.DirectorySeparatorChar;
                            string destDir2 = Path.GetDirectoryName(arrDirFil[i]).Replace(solutionPath, solutionPath + Path.DirectorySeparatorChar + "GitHub" + Path.DirectorySeparatorChar + "Compare");

                            // destFil1 is the plain Compare copy under GitHub\Compare, kept only
                            // to tell whether the source changed since the last run.
                            string destFil1 = destDir2 + Path.DirectorySeparatorChar + Path.GetFileName(arrDirFil[i]);
                            // destFil2 is the published mirror path, the same file name in the
                            // mirror folder destDir1.
                            string destFil2 = destDir1 + Path.GetFileName(arrDirFil[i]);

                            bool encrypt = true;

                            if (fil.Contains("README.md"))
                            {
                                encrypt = false;
                            }

                            if (encrypt)
                            {
                                destFil2 += ".crypt";
                            }

                            if (ext.Equals(".sln"))
                            {
                                sln = destFil2;
                            }

                            if (!Directory.Exists(destDir1))
                            {
                                Directory.CreateDirectory(destDir1);
                            }

                            if (!Directory.Exists(destDir2))
                            {
                                Directory.CreateDirectory(destDir2);
                            }

                            // A missing Compare copy is created from the source, so the later
                            // comparison then trivially matches and isNew forces the write
                            // instead.
                            if (!File.Exists(destFil1))
                            {
                                isNew = true;
                                File.Copy(fil, destFil1);
                            }

                            // A missing mirror file also forces a write even if the Compare copy
                            // is current.
                            if (!File.Exists(destFil2))
                            {
                                isNew = true;
                            }

                            // FileEquals runs only here, when destFil1 already exists. The Compare
                            // copy is refreshed only in the not-new case; when isNew was set by a
                            // missing Compare file it was just copied.
                            if (isNew || !FileEquals(fil, destFil1))
                            {
                                Console.WriteLine(" ++ " + destFil2);

                                if (!isNew)
                                {
                                    File.Delete(destFil1);
                                    File.Copy(fil, destFil1);
                                }

                                if (encrypt)
                                {
                                    SharpAESCrypt.SharpAESCrypt.Encrypt(pass, fil, destFil2, 1);
                                }

                                if (!encrypt)
                                {
                                    File.Copy(fil, destFil2, true);
                                }
                            }

                        }

                    }

                    // The second pass walks the mirror to delete files whose source counterpart is
                    // gone.
                    arrDirFil = Directory.GetFiles(destPath, "*.*", SearchOption.AllDirectories);

                    for (int i = 0; i < arrDirFil.Length; i++)
                    {

                        var ext = Path.GetExtension(arrDirFil[i]);
                        var dir = Path.GetDirectoryName(arrDirFil[i]) + Path.DirectorySeparatorChar;
                        var fil = arrDirFil[i];


                        // Git metadata files, .git folders and README.md files in the mirror are
                        // never deleted, even when no source file matches them.
                        if (!ext.Contains(".gitattributes") && !ext.Contains(".gitignore") && !dir.Contains(Path.DirectorySeparatorChar + ".git") && !fil.Contains("README.md"))
                        {
                            // Mapping back: mirror "...\My Game\GitHub\MyGame\src\a.cs.crypt"
                            // gives orgFil "...\My Game\src\a.cs" and, after removing ".crypt",
                            // Compare path "...\My Game\GitHub\Compare\src\a.cs".
                            string orgDir = Path.GetDirectoryName(arrDirFil[i]).Replace(destPath, solutionPath) + Path.DirectorySeparatorChar;
                            string orgCpy = solutionPath + Path.DirectorySeparatorChar + "GitHub" + Path.DirectorySeparatorChar + "Compare" + Path.DirectorySeparatorChar;

                            string orgFil = orgDir + Path.GetFileName(arrDirFil[i]).Replace(".crypt", "");
                            string cpyFil = orgCpy + Path.GetRelativePath(destPath, arrDirFil[i]);

                            // When orgFil no longer exists, the Compare copy is deleted along with
                            // the mirror file, so a source file recreated later counts as new.
                            if (File.Exists(fil) && !File.Exists(orgFil))
                            {
                                File.Delete(cpyFil.Replace(".crypt", ""));
                                File.Delete(fil);

                                Console.WriteLine("DEL " + fil);
                            }

                        }

                    }

                }
                else
                {
                    Help();
                }

            }
            else
            {
                if (!solutionPath.Equals(""))
                {

                    Console.WriteLine("Getting FIles...");

                    // The search covers all of the current directory, not only the GitHub folder.
                    // Decrypted outputs lack the .crypt extension, so they are not picked up on
                    // later runs.
                    string[] arrDirFil = Directory.GetFiles(solutionPath, "*.crypt", SearchOption.AllDirectories);

                    for (int i = 0; i < arrDirFil.Length; i++)
                    {
                        Console.WriteLine("DECRYPT::: " + arrDirFil[i]);

                        // The "\GitHub" folder of solutionPath becomes "\GitHub\Restored", so the
                        // restored tree mirrors the encrypted tree's layout.
                        string restored = Path.GetDirectoryName(arrDirFil[i].Replace(solutionPath + Path.DirectorySeparatorChar + "GitHub", solutionPath + Path.DirectorySeparatorChar + "GitHub" + Path.DirectorySeparatorChar + "Restored"));

                        if (!Directory.Exists(restored))
                        {
                            Directory.CreateDirectory(restored);
                        }

                        // "...\P\GitHub\P\a.cs.crypt" is written to
                        // "...\P\GitHub\Restored\P\a.cs". For a .crypt file outside P\GitHub the
                        // replace matches nothing, so the output lands beside the input with the
                        // extension removed.
                        SharpAESCrypt.SharpAESCrypt.Decrypt(args[0], arrDirFil[i], arrDirFil[i].Replace(".crypt", "").Replace(solutionPath + Path.DirectorySeparatorChar + "GitHub", solutionPath + Path.DirectorySeparatorChar + "GitHub" + Path.DirectorySeparatorChar + "Restored"), false, 1);
                    }

                }
            }

        }

        /// <summary>
        /// Prints a fixed two-line banner and nothing else.
        /// </summary>
        static void Help()
        {
            Console.WriteLine("  MivaTix\r\n  Cosmic Illusion (Crypto Application)");


        }

        /// <summary>
        /// Both files are read fully into memory. Differing lengths return false at once; otherwise
        /// bytes are compared in order and the first mismatch returns false. Two empty files count
        /// as equal.
        /// </summary>
        static bool FileEquals(string path1, string path2)
        {
            byte[] file1 = System.IO.File.ReadAllBytes(path1);
            byte[] file2 = System.IO.File.ReadAllBytes(path2);

            if (file1.Length == file2.Length)
            {
                for (int i = 0; i < file1.Length; i++)
                {
                    if (file1[i] != file2[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {

                return false;
            }

        }
    }

}
