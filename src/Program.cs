/*
 * Program entry point: it parses only the test case option, then passes the whole argument array
 * to the matching task, which parses its own options again. Exceptions from a task are printed and
 * rethrown. When the test case option cannot be parsed, generated help text with the parsing
 * errors is printed instead.
 */
using System;
using CommandLine;
using CommandLine.Text;

namespace FbPerformance
{
    class Program
    {
        /// <summary>
        /// Unknown arguments are ignored, so this parse accepts task options it does not define.
        /// Each task's own parse likewise accepts the testcase option.
        /// </summary>
        public static Parser Parser = new Parser(settings => { settings.IgnoreUnknownArguments = true; });

        public static void Main(string[] args)
        {
            var result = Parser.ParseArguments<TestCaseArgs>(args);

            result.WithParsed<TestCaseArgs>(
                caseArgs =>

               {
                   try
                   {
                       // When testcase is omitted, TestCase is null and falls to default.
                       // NotImplementedException is then printed by the catch below and rethrown.
                       switch (caseArgs.TestCase)
                       {
                           case TestCase.ping:
                               new PingTask(args).Run();
                               break;
                           case TestCase.ambient:
                               new AmbientTask(args).Run();
                               break;
                           default:
                               throw new NotImplementedException();
                       }
                   }
                   catch (Exception e)
                   {
                       Console.WriteLine(e);
                       throw;
                   }
               })
              .WithNotParsed(errs =>
              {
                  Console.WriteLine("------WithNotParsed------");
                  var helpText = HelpText.AutoBuild(result,
                      h =>
                      {
                          // The handler turns off the blank line after each option and adds the
                          // parsing errors to the help text.
                          h.AdditionalNewLineAfterOption = false;
                          return HelpText.DefaultParsingErrorsHandler(result, h);
                      }, e => e);
                  Console.WriteLine(helpText);
              });
        }
    }

    public class TestCaseArgs
    {
        [Option('t', "testcase", HelpText = "Type of job that should run")]
        public TestCase? TestCase { get; set; }
    }
}
