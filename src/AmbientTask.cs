/*
 * Creates and holds a caller-chosen number of TransactionHelper instances at once, so many
 * connections stay open together. The constructor parses the task's own options with the shared
 * Program.Parser. When parsing fails, the parser prints help text, _args stays null and Run does
 * nothing.
 */
using System;
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using FbPerformance.TH;

namespace FbPerformance
{
    class AmbientTask
    {
        private AmbientTaskArgs _args;
        /// <summary>
        /// Holds every helper created by Run; nothing here removes or disposes them, so they stay
        /// referenced until the process ends.
        /// </summary>
        private readonly List<TransactionHelper> _connections = new List<TransactionHelper>();

        public AmbientTask(string[] args)
        {
            var result = Program.Parser.ParseArguments<AmbientTaskArgs>(args);
            result.WithParsed(taskArgs =>
            {
                _args = taskArgs;
            }).WithNotParsed(errs => Console.WriteLine(HelpText.AutoBuild(result)));
        }

        public void Run()
        {
            if (_args == null)
                return;
            for (var i = 0; i < _args.Count; i++)
            {
                // Progress is printed before the add, so i = 0 prints 0 and i = 100 prints 100.
                if(i % 100 == 0)
                {
                    Console.WriteLine($"{_connections.Count} ambient connections created");
                }

                _connections.Add(new TransactionHelper());
            }

            Console.WriteLine("Load of ambient connections done.");
            Console.WriteLine($"{_connections.Count} ambient connections created");
            // Waits for a key so the connections stay open while they are observed.
            Console.ReadKey();
        }
    }

    public class AmbientTaskArgs
    {
        [Option('a', "count", Required = true, HelpText = "Number of ambient connections")]
        public int Count { get; set; }
    }
}
