using System;
using System.Diagnostics;
using System.Configuration;
using System.Threading;
using CommandLine;
using CommandLine.Text;
using FbPerformance.TH;

namespace FbPerformance
{
    class PingTask
    {
        private PingTaskArgs _args;

        public PingTask(string[] args)
        {
            var result = Program.Parser.ParseArguments<PingTaskArgs>(args);
            result.WithParsed(taskArgs =>
            {
                _args = taskArgs;
            }).WithNotParsed(errs => Console.WriteLine(HelpText.AutoBuild(result)));
        }

        /// <summary>
        /// Loops forever once its options are parsed; only an exception or killing the process
        /// stops it.
        /// </summary>
        public void Run()
        {
            if (_args == null)
                return;
            while (true)
            {
                // Connect and transaction start are timed inside TransactionHelper and read back
                // as ConnectTime and StartTransactionTime after Dispose.
                var th = new TransactionHelper();
                var sw = Stopwatch.StartNew();

                // Runs in th's transaction; the statement text comes from the pingstatement app
                // setting and its result is not used, only the time it takes.
                var currentTimestamp = Repository.FindOneDsql<System.DateTime>(
                    ConfigurationManager.AppSettings["pingstatement"],
                    th.Transaction,
                    RepositoryExtentions.DateTimeListMapper("current_timestamp"));
                sw.Stop();
                var swDispose = Stopwatch.StartNew();
                // Dispose is timed as the commit, so the reported commit figure covers all work
                // done by Dispose.
                th.Dispose();
                swDispose.Stop();
                Console.WriteLine($"ping: connect {th.ConnectTime.TotalMilliseconds}ms, start transaction {th.StartTransactionTime.TotalMilliseconds}ms, execute statement {sw.ElapsedMilliseconds}ms, commit {swDispose.ElapsedMilliseconds}ms");
                Thread.Sleep(_args.Sleep);
            }
        }
    }

    public class PingTaskArgs
    {
        /// <summary>
        /// Milliseconds passed to Thread.Sleep; defaults to 400 when the option is absent.
        /// </summary>
        [Option('s', "sleep", HelpText = "Sleep time between ping")]
        public int Sleep { get; set; } = 400;
    }
}
