/*
 * Runs the command-line program in-process through its assembly entry point, capturing console
 * output, to check exit codes and messages. It also tests the argument parser directly: a source
 * file plus exactly one of /count or /p, with /a accepted alongside /p but not /count.
 */
using System;
using System.IO;
using lorvobex;
using Xunit;

namespace CyviRel.Tests
{
    public class LorvobexTests
    {
        static (int code, string output) Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            try
            {
                // Invoking the entry point by reflection returns Main's int as an object, hence
                // the cast; trimming drops the trailing newline.
                int code = (int)typeof(CmdLineParser).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString().Trim());
            }
            finally
            {
                // Restoring the previous writer in finally stops later console output from landing
                // in this StringWriter, even when Main throws.
                Console.SetOut(previous);
            }
        }

        [Fact]
        public void ValidArgumentsStopAtTheLicenceCheck()
        {
            string pdf = Path.GetTempFileName();
            File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Page >> endobj\n");
            Assert.Equal((-3, "License issue."), Run("/s:" + pdf, "/count"));
            Assert.Equal((-3, "License issue."), Run("/s:" + pdf, "/p:1", "/a:false"));
            Assert.Equal((-1, "Invalid usage."), Run());
            // A page index that is not a number gives exit code -4; its message is not checked.
            Assert.Equal(-4, Run("/s:" + pdf, "/p:one").code);
        }

        [Fact]
        public void ParserRules()
        {
            bool Parse(params string[] args) => new CmdLineParser().ParseCmdLine(args);

            Assert.True(Parse("/s:a.pdf", "/count"));
            Assert.True(Parse("/s:a.pdf", "/p:0"));
            Assert.False(Parse("/s:a.pdf"));
            Assert.False(Parse("/p:1"));
            Assert.False(Parse("/s:a.pdf", "/count", "/p:1"));
            Assert.False(Parse("/s:a.pdf", "/count", "/a:false"));
            Assert.False(Parse("/s:a.pdf", "/counts"));

            var parser = new CmdLineParser();
            Assert.True(parser.ParseCmdLine(new[] { "/s:b.pdf", "/p:2", "/a:False" }));
            Assert.Equal(("b.pdf", 2, false), (parser.InputFile, parser.PageIndex, parser.KeepAnnotations));
        }
    }
}
