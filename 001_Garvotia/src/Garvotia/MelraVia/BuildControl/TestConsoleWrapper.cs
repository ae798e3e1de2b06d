/*
 * Drives vstest.console through the translation layer: Run discovers and then runs the given
 * assemblies on a background task while the calling thread blocks on a TaskCompletionSource. The
 * object passes itself as the event handler, so discovery callbacks count cases and raise
 * OnTestCase, and run callbacks record results and raise OnTestResult. The wait ends when the run
 * returns, when every discovered case has a result, when an error-level log message arrives, or
 * when the token is cancelled; whichever completes the source first decides the outcome.
 */
using Microsoft.TestPlatform.VsTestConsole.TranslationLayer;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvotia.MelraVia.BuildControl
{
    class TestConsoleWrapper : ITestRunEventsHandler, ITestMessageEventHandler, ITestDiscoveryEventsHandler2
    {
        private readonly string m_exePath;
        private readonly string m_runSettings;
        private readonly string m_testCaseFilter;
        private TaskCompletionSource<bool> m_taskCompletionSource;
        /// <summary>
        /// Number of discovered cases, compared with the count of distinct result case ids to end
        /// the wait early.
        /// </summary>
        private int m_caseCount;
        private HashSet<Guid> m_resultCases;
        private CancellationToken m_cancellationToken;

        public event Action<TestCase> OnTestCase;

        public event Action<TestResult> OnTestResult;

        public TestConsoleWrapper(string exePath, string runSettings, string testCaseFilter)
        {
            m_exePath = exePath;
            m_runSettings = runSettings;
            m_testCaseFilter = testCaseFilter;
        }

        public void Run(IEnumerable<string> assemblies, CancellationToken cancellationToken)
        {
            VsTestConsoleWrapper consoleWrapper = new VsTestConsoleWrapper(m_exePath);

            // Abort the run and unblock the waiting caller when cancelled; the registration is
            // disposed when Run returns, so a later cancel does not reach a later run.
            using var cancellationRegistration = cancellationToken.Register(() =>
            {
                consoleWrapper?.AbortTestRun();
                m_taskCompletionSource?.TrySetCanceled();
            });

            // Per-run state is reset before the task starts, so callbacks from this run never see
            // counts from an earlier one.
            var assemblyList = assemblies.ToList();
            m_caseCount = 0;
            m_resultCases = new HashSet<Guid>();
            m_taskCompletionSource = new TaskCompletionSource<bool>();
            m_cancellationToken = cancellationToken;

            Task.Run(() =>
            {
                try
                {
                    consoleWrapper.StartSession();

                    // Discovery and the run pass the same filter and run settings, so the
                    // discovered count is taken over the same filtered set of cases that RunTests
                    // executes.
                    consoleWrapper.DiscoverTests(assemblyList, m_runSettings, new TestPlatformOptions() { TestCaseFilter = m_testCaseFilter }, this);

                    consoleWrapper.RunTests(assemblyList, m_runSettings, new TestPlatformOptions() { TestCaseFilter = m_testCaseFilter }, this);

                    m_taskCompletionSource.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    m_taskCompletionSource.SetException(ex);
                }
                finally
                {
                    // Ends the console session, so no test host is left behind.
                    consoleWrapper.EndSession();
                }
            });

            try
            {
                // Wait throws OperationCanceledException once the token is cancelled, and an
                // AggregateException when the source holds an exception; a single wrapped
                // exception is rethrown on its own, so callers can catch its real type, such as
                // the translation layer exception that UnitTestRunner retries.
                m_taskCompletionSource.Task.Wait(cancellationToken);
            }
            catch (AggregateException aggEx) when (aggEx.InnerExceptions.Count == 1)
            {
                throw aggEx.Flatten().InnerExceptions.First();
            }
        }

        void ITestMessageEventHandler.HandleRawMessage(string rawMessage)
        {
            // Not used right now
        }

        /// <summary>
        /// An error-level message completes the wait with an exception carrying that message,
        /// unless the source was already completed.
        /// </summary>
        void ITestMessageEventHandler.HandleLogMessage(TestMessageLevel level, string message)
        {
            // Error level log message
            if (level == TestMessageLevel.Error)
            {
                m_taskCompletionSource?.TrySetException(new Exception(message));
            }
        }

        /// <summary>
        /// The final chunk of results arrives only here, so it is sent through the same path to be
        /// counted and raised.
        /// </summary>
        void ITestRunEventsHandler.HandleTestRunComplete(TestRunCompleteEventArgs testRunCompleteArgs, TestRunChangedEventArgs lastChunkArgs, ICollection<AttachmentSet> runContextAttachments, ICollection<string> executorUris)
        {
            ((ITestRunEventsHandler)this).HandleTestRunStatsChange(lastChunkArgs);
        }

        void ITestRunEventsHandler.HandleTestRunStatsChange(TestRunChangedEventArgs testRunChangedArgs)
        {
            if (m_cancellationToken.IsCancellationRequested)
                return;

            // A null args object or result list is ignored, so a completion without a final chunk
            // adds nothing.
            if (testRunChangedArgs?.NewTestResults == null)
                return;

            foreach (var testResult in testRunChangedArgs.NewTestResults)
            {
                // Completes early once every discovered case has a result; a case with several
                // results (data rows) counts once.
                m_resultCases.Add(testResult.TestCase.Id);
                OnTestResult?.Invoke(testResult);

                if (m_caseCount == m_resultCases.Count)
                    m_taskCompletionSource?.TrySetResult(true);
            }
        }

        int ITestRunEventsHandler.LaunchProcessWithDebuggerAttached(TestProcessStartInfo testProcessStartInfo)
        {
            return 0;
        }

        void ITestDiscoveryEventsHandler2.HandleDiscoveryComplete(DiscoveryCompleteEventArgs discoveryCompleteEventArgs, IEnumerable<TestCase> lastChunk)
        {
            ((ITestDiscoveryEventsHandler2)this).HandleDiscoveredTests(lastChunk);
        }

        /// <summary>
        /// Once cancelled, discovered cases are neither raised nor counted.
        /// </summary>
        void ITestDiscoveryEventsHandler2.HandleDiscoveredTests(IEnumerable<TestCase> discoveredTestCases)
        {
            if (m_cancellationToken.IsCancellationRequested)
                return;

            if (discoveredTestCases != null)
            {
                foreach (var @case in discoveredTestCases)
                {
                    OnTestCase?.Invoke(@case);
                    m_caseCount++;
                }
            }
        }
    }
}
