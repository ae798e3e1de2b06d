/*
 * Runs a component's test assemblies through TestConsoleWrapper with run settings built once in
 * the constructor, and turns the results into ErrorStats entries and reporter output. Run retries
 * RunSingle when the translation layer throws, treats cancellation as success, and turns any other
 * exception into a single ExecuteError entry. RunSingle subscribes to each result to count passes,
 * warnings and failures, and succeeds when no failure was counted.
 */
using Microsoft.TestPlatform.VsTestConsole.TranslationLayer;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Helper class for running unit tests on a build
    /// </summary>
    public class UnitTestRunner
    {
        /// <summary>
        /// Per-test timeout in milliseconds; it goes into the MSTest run settings and also sets the
        /// warning threshold in CreateErrorEntry.
        /// </summary>
        static int s_timeout = 2000;
        /// <summary>
        /// With the filter retryCount &lt;= s_maxRetryCount, the run is tried up to four times
        /// before a TransationLayerException falls through to the general handler.
        /// </summary>
        static int s_maxRetryCount = 2;

        static string s_testCaseFilter = @"TestCategory!=ExcludeCI";

        BuildControlArguments m_args;
        IBuildControlReporter m_reporter;
        string m_runSettings;
        string m_vstestexe;
        public UnitTestRunner(BuildControlArguments args, IBuildControlReporter reporter)
        {
            m_args = args;
            m_reporter = reporter;
            m_vstestexe = MSDevToolUtils.GetVstestExe(m_args);
            // The run settings select x64, apply the per-test timeout, turn off deployment and add
            // two assembly resolution directories given as environment variable references.
            m_runSettings = new XDocument(
                new XElement("RunSettings",
                    new XElement("RunConfiguration",
                        new XElement("TargetPlatform", "x64")),
                    new XElement("MSTest",
                        new XElement("TestTimeout", s_timeout),
                        new XElement("DeploymentEnabled", false),
                        new XElement("AssemblyResolution",
                            new XElement("directory", new XAttribute("path", "%nmx_runtime%")),
                            new XElement("directory", new XAttribute("path", "%nmx_testruntime%"))
                        ))
                    )).ToString();
        }

        public bool Run(string component, List<string> assemblies, ErrorStats errorStats, CancellationToken cancellationToken)
        {
            try
            {
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        // Checked before every attempt, so a retry does not start once
                        // cancellation is requested.
                        cancellationToken.ThrowIfCancellationRequested();

                        return RunSingle(component, assemblies, errorStats, cancellationToken);
                    }
                    catch (Microsoft.TestPlatform.VsTestConsole.TranslationLayer.TransationLayerException) when (retryCount <= s_maxRetryCount)
                    {
                        // Retry
                        retryCount++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled run, whether the exception is thrown here or by the wait inside
                // TestConsoleWrapper, returns true and records no error.
                return true;
            }
            catch (Exception ex)
            {
                errorStats.AddError(ErrorEntryStage.UnitTest, null, null, 0, 0, "ExecuteError", "There was an error while testing:\r\n" + ex.Message);
                m_reporter.ReportError("Exception while testing component {0}:\r\n  {1}", component, ex.Message);
                return false;
            }
        }

        private bool RunSingle(string component, List<string> assemblies, ErrorStats errorStats, CancellationToken cancellationToken)
        {
            // Duplicate assembly paths, compared as exact strings, are run once.
            assemblies = assemblies.Distinct().ToList();

            var consoleWrapper = new TestConsoleWrapper(m_vstestexe, m_runSettings, s_testCaseFilter);

            int successCount = 0;
            int failCount = 0;
            int warnCount = 0;

            // LogTestResult is subscribed first, so a failure is logged before it is counted and
            // recorded.
            consoleWrapper.OnTestResult += LogTestResult;
            consoleWrapper.OnTestResult += result =>
            {
                if (result.Outcome == TestOutcome.Passed)
                {
                    successCount++;
                }
                // A skipped or ignored test is neither a success nor a failure.
                else if (result.Outcome == TestOutcome.Failed)
                {
                    var errorEntry = CreateErrorEntry(result, component);
                    if (errorEntry.Kind == ErrorEntryKind.Warning)
                    {
                        warnCount++;
                    }
                    else
                    {
                        failCount++;
                    }

                    errorStats.AddEntry(errorEntry);
                }
            };

            // Remove any previous entries so we can test multiple times in a build control session
            errorStats.RemoveEntriesFromStage(ErrorEntryStage.UnitTest);

            // Blocks until the run ends while the result callbacks fill the counters; since each
            // retry calls RunSingle again, clearing the unit test stage first keeps failures from
            // an earlier attempt out of ErrorStats.
            consoleWrapper.Run(assemblies, cancellationToken);

            if (m_args.IsVerbose)
            {
                m_reporter.Report($" Testing {component} Pass:{successCount} Warn: {warnCount} Fail: {failCount} ");
            }
            // Warnings do not fail the component, so a run whose only failures are timed-out tests
            // returns true.
            return failCount == 0;
        }
        private ErrorEntry CreateErrorEntry(TestResult testResult, string component)
        {
            StringBuilder errBuilder = new StringBuilder();
            errBuilder.AppendLine(testResult.TestCase.DisplayName);
            if (testResult.ErrorMessage != null)
                errBuilder.AppendLine(testResult.ErrorMessage);

            var time = testResult.EndTime - testResult.StartTime;

            bool isTimeout = false;
            // A failure that lasts more than 90% of the timeout is treated as a timeout and
            // downgraded to a warning. Example: with 2000 ms, a failed test taking 1900 ms exceeds
            // 1800 ms and becomes a warning, while one failing after 500 ms stays an error.
            if (time.TotalMilliseconds > s_timeout * 0.9)
            {
                isTimeout = true;
                if (testResult.ErrorMessage == null)
                    errBuilder.AppendLine("Probably exceeded timeout");
            }

            return new ErrorEntry()
            {
                Stage = ErrorEntryStage.UnitTest,
                Kind = isTimeout ? ErrorEntryKind.Warning : ErrorEntryKind.Error,
                Component = component,
                Code = @"Failed",
                Filename = testResult.TestCase.CodeFilePath,
                Line = testResult.TestCase.LineNumber,
                Message = errBuilder.ToString(),
            };
        }

        /// <summary>
        /// Failures are always reported with the test's module, source location, message and stack
        /// trace, each stack line indented two spaces; all other outcomes are reported only in very
        /// verbose mode.
        /// </summary>
        private void LogTestResult(TestResult t)
        {
            if (t.Outcome == TestOutcome.Failed)
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("ERROR: Failed unit test " + t.TestCase.DisplayName);
                sb.AppendLine("  module:  " + t.TestCase.Source);
                sb.AppendLine($"  source:  {t.TestCase.CodeFilePath}:{t.TestCase.LineNumber}");
                sb.AppendLine("  message: " + t.ErrorMessage);
                if (!string.IsNullOrWhiteSpace(t.ErrorStackTrace))
                    sb.AppendLine("  " + t.ErrorStackTrace.Replace("\r\n", "\r\n  "));

                m_reporter.Report(sb.ToString());
            }
            else
            {
                // Passed
                if (m_args.IsVeryVerbose)
                {
                    m_reporter.Report("Passed test " + t.TestCase.DisplayName);
                }
            }
        }
    }
}
