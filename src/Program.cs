/*
 * Command-line tool that analyses one file through XPSAnalyser and writes the returned text to a
 * second file. Main first hooks AssemblyResolve so the library can be loaded from a resource
 * embedded in this executable. It then forces Analyse to compile, so a load failure shows up
 * before any argument is checked. With exactly two arguments it passes the first path to Analyse,
 * which wraps it in an XML command string, and writes the result to the second path. Every outcome
 * ends through Environment.Exit, with a Windows system error number as the process exit code.
 */
using Sap.HigherComponents.XPSAnalyserLib;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;


//ERRORLEVELs
//  NET HELPMSG 2 = "File not found."
//  NET HELPMSG 5 = "Access denied."
//  NET HELPMSG 31 = "A device attached to the system is not functioning."
namespace TormeLio
{
    class Program
    {
        /// <summary>
        /// Each failure path below picks one of these numbers, so a calling script can tell the
        /// cases apart through ERRORLEVEL.
        /// </summary>
        const int ERROR_SUCCESS = 0x0;
        const int ERROR_INVALID_PARAMETER = 0x57;
        const int ERROR_GEN_FAILURE = 0x1F;
        const int ERROR_FILE_NOT_FOUND = 0x2;
        const int ERROR_BAD_COMMAND = 0x16;
        const int ERROR_ACCESS_DENIED = 0x05;
        const int ERROR_BAD_PATHNAME = 0xA1;
        const int ERROR_DYNLINK_FROM_INVALID_RING = 0xC4;
        const int ERROR_WRITE_FAULT = 0x1D;

        [STAThread]
        static void Main(string[] args)
        {
            try  // Load the embedded lib dll.
            {
                // The runtime raises this event for any assembly it cannot find, not only the
                // library; returning null leaves that load failing as it would have without the
                // handler.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, resolveArgs) =>   // Add an eventhandler that gets called when the runtime can not locate the required DLL
                {
                    String assemblyName = Assembly.GetExecutingAssembly().GetName().Name;   // Get the Consoles' assemblyname
                    // Only the simple name of the request is kept, so "XPSAnalyserLib,
                    // Version=..." gives "<this assembly's name>.lib.XPSAnalyserLib.dll", and that
                    // must match the embedded resource name exactly.
                    String resourceName = assemblyName + ".lib." + new AssemblyName(resolveArgs.Name).Name + ".dll";   // Build Embedded library filename

                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))  // Load the library into a buffer
                    {
                        if (stream == null)
                            return null;
                        // The whole resource is buffered in memory and loaded from bytes, so no
                        // copy of the DLL is written to disk.
                        Byte[] data = new Byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        return Assembly.Load(data); // Load the assembly directly
                    }
                };
                RuntimeHelpers.PrepareMethod(((Func<string, string>)Analyse).Method.MethodHandle);   // Compiling Analyse loads the library through the handler, so a failure is caught here
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not load embedded dll XPSAnalyserLib.dll: " + ex.Message);
                // Exit ends the process here, so argument handling never runs without the library.
                Environment.Exit(ERROR_DYNLINK_FROM_INVALID_RING);
            }


            // Fewer than two or more than two arguments both print the usage line and exit with
            // the invalid-parameter code.
            if (args.Length <2 )
            {
                Console.WriteLine("Usage : XPSAnalyser.exe fileName.xps resultFileName.xml");
                Environment.Exit(ERROR_INVALID_PARAMETER);
            }
            else if (args.Length == 2)
            {
                try
                {
                    // Analyse
                    string result = Analyse(args[0]);
                    Console.WriteLine();
                    // WriteAllText creates or overwrites the result file, and it runs only after
                    // Analyse returns, so a failed analysis writes no output file.
                    File.WriteAllText(args[1], result);
                    Environment.Exit(ERROR_SUCCESS);
                }
                catch (FileNotFoundException eFNF)
                {
                    // FileNotFoundException, PathTooLongException and DirectoryNotFoundException
                    // derive from IOException, so they must be caught before the IOException
                    // handler or that handler would take them first.
                    Console.WriteLine("Could not find file " + args[0] + " :" + eFNF.Message);
                    Environment.Exit(ERROR_FILE_NOT_FOUND);
                }
                catch (UnauthorizedAccessException eUAE)
                {
                    Console.WriteLine("Could not create file " + args[1] + " :" + eUAE.Message);
                    Environment.Exit(ERROR_ACCESS_DENIED);
                }
                catch (SecurityException eSE)
                {
                    Console.WriteLine("Could not create file " + args[1] + " :" + eSE.Message);
                    Environment.Exit(ERROR_ACCESS_DENIED);
                }
                catch (ArgumentException eAE)
                {
                    Console.WriteLine("Invalid file name: " + args[1] + " :" + eAE.Message);
                    Environment.Exit(ERROR_BAD_PATHNAME);
                }
                catch (PathTooLongException ePTL)
                {
                    Console.WriteLine("Invalid file name: " + args[1] + " :" + ePTL.Message);
                    Environment.Exit(ERROR_BAD_PATHNAME);
                }
                catch (DirectoryNotFoundException eDNF)
                {
                    Console.WriteLine("Invalid file name: " + args[1] + " :" + eDNF.Message);
                    Environment.Exit(ERROR_BAD_PATHNAME);
                }
                catch (NotSupportedException eNS)
                {
                    Console.WriteLine("Invalid file name: " + args[1] + " :" + eNS.Message);
                    Environment.Exit(ERROR_BAD_PATHNAME);
                }
                catch (IOException eIO)
                {
                    // Any other IOException, whether raised while reading or while writing, ends
                    // here with the write-fault code.
                    Console.WriteLine("An I/O error occurred while opening the file: " + args[1] + " :" + eIO.Message);
                    Environment.Exit(ERROR_WRITE_FAULT);
                }
                catch(Exception ex)
                {
                    // Anything not matched above, including errors raised inside the library, gets
                    // the general failure code.
                    Console.WriteLine("An error occurred: " + ex.Message);
                    Environment.Exit(ERROR_GEN_FAILURE);
                }
            }
            else if (args.Length > 2)
            {
                Console.WriteLine("Usage : XPSAnalyser.exe fileName.xps resultFileName.xml");
                Environment.Exit(ERROR_INVALID_PARAMETER);
            }
            else
            {
                Console.WriteLine("Usage : XPSAnalyser.exe fileName.xps resultFileName.xml");
                Environment.Exit(ERROR_INVALID_PARAMETER);
            }
        }

        // Kept out of Main: the runtime loads XPSAnalyserLib when it compiles the method that calls it,
        // and for Main that would be before the AssemblyResolve handler is added.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string Analyse(string fileName)
        {
            // SecurityElement.Escape replaces the XML special characters, so a path such as
            // a&b.xps becomes a&amp;b.xps and cannot break the command's markup.
            return XPSAnalyser.ExecuteXPSCommand("<Command><Name>Analyse</Name><Parameters><Filename>" + SecurityElement.Escape(fileName) + "</Filename></Parameters></Command>");
        }
    }
}
