/*
 * Command-line PDF rasterizer: it parses the arguments, activates the PDF library license and
 * opens the input document. It then either prints the page count or renders one page to PNG at 300
 * DPI and writes the raw image bytes to standard output. Each failure path prints a message and
 * returns its own negative ExitCodes value, and any exception ends in the catch block with -4.
 */
using System;
using System.IO;
using Aspose.Pdf;
using Aspose.Pdf.Devices;

namespace lorvobex
{
    class Program
    {
        /// <summary>
        /// Enum to handle exit codes in case of error.
        /// </summary>
        private enum ExitCodes : int
        {
            Exception = -4,
            LicenseIssue = -3,
            IndexOutOfBounds = -2,
            InvalidUsage = -1,
            Success = 0
        }

        /// <summary>
        /// Main method - entry point for the pdf rasterizer.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                CmdLineParser objParser = new CmdLineParser();
                if (objParser.ParseCmdLine(args))
                {
                    if (AsposeActivator.ActivateAspose())
                    {
                        Document objDocument = new Document(objParser.InputFile);

                        if (objParser.PageCount)
                        {
                            using (Stream stdout = Console.OpenStandardOutput())
                            {
                                Console.WriteLine(objDocument.Pages.Count);
                            }
                            return (int)ExitCodes.Success;
                        }

                        // The library's page collection is 1-based, so an index equal to Count is
                        // the last page and a larger one exits with -2; index 0 passes both this
                        // check and the parser's rule.
                        if (objParser.PageIndex <= objDocument.Pages.Count)
                        {
                            Resolution objResolution = new Resolution(300);
                            PngDevice objImgDevice = new PngDevice(objResolution);

                            // The page is rendered into a memory buffer so the whole PNG reaches
                            // stdout in one write; annotations are deleted before Process so they
                            // are left out of the image.
                            using (MemoryStream objOutputStream = new MemoryStream())
                            {
                                // Management of annotations ...
                                if (!objParser.KeepAnnotations)
                                    objDocument.Pages[objParser.PageIndex].Annotations.Delete();

                                // Export page ...
                                objImgDevice.Process(objDocument.Pages[objParser.PageIndex], objOutputStream);

                                // std(out) file bytes
                                byte[] Resultat = objOutputStream.ToArray();
                                // The raw stdout stream is used because the PNG bytes are binary
                                // and Console.WriteLine would treat them as text.
                                using (Stream stdout = Console.OpenStandardOutput())
                                {
                                    stdout.Write(Resultat, 0, Resultat.Length);
                                }
                                objOutputStream.Close();
                            }

                            return (int)ExitCodes.Success;
                        }
                        else
                        {
                            // Error messages also go to standard output, so callers must use the
                            // exit code, not the output, to tell image data from an error.
                            Console.WriteLine("Index out of bounds.");
                            return (int)ExitCodes.IndexOutOfBounds;
                        }
                    }
                    else
                    {
                        Console.WriteLine("License issue.");
                        return (int)ExitCodes.LicenseIssue;
                    }
                }
                else
                {
                    Console.WriteLine("Invalid usage.");
                    return (int)ExitCodes.InvalidUsage;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught: " + e.Message);
                return (int)ExitCodes.Exception;
            }
        }
    }
}
