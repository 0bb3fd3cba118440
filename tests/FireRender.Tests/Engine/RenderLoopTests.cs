/*
 * Drives the renderer's loop through start, pause, resume, restart, stop, terminate and dispose,
 * and through its completion settings. Each test checks the events the loop publishes through the
 * harness (iterations, completion, auto-save, completion changes and errors) and the renderer's
 * state flags. Tests wait on events with WaitFor. They clear the recorded events with
 * ClearReceived before counting again, so iteration numbers start from a known point. AssertIdle
 * samples the iteration count over a short window to show the loop has stopped.
 */
using System;
using System.Linq;
using System.Threading;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;
using FireRender.Types.Data;
using FireRender.Types.Events;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// The render loop driven by start, stop, pause and completion criteria.
    /// </summary>
    public class RenderLoopTests
    {
        [Fact]
        public void PassLimitGivesIterationsThenRenderComplete()
        {
            using (var harness = new RendererHarness())
            {
                // Once RenderPasses returns, all five passes and the completion are already
                // recorded, so the checks need no wait.
                harness.RenderPasses(5);

                var iterations = harness.Received<IterationComplete>();
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, iterations.Select(i => i.Iteration));
                // Progress on the last of five passes reaches 1 within three decimal places.
                Assert.Equal(1f, iterations.Last().Progress, 3);
                Assert.Single(harness.Received<RenderComplete>());
                Assert.Empty(harness.Received<RenderError>());
                // Auto-save is off unless the completion settings enable it.
                Assert.Empty(harness.Received<RenderAutoSave>());
                Assert.True(harness.Renderer.IsComplete);
            }
        }

        [Fact]
        public void PauseResumeRestartStopStartTerminateAndDisposeControlTheLoop()
        {
            using (var harness = new RendererHarness())
            {
                var renderer = harness.Renderer;
                // With default settings the loop keeps running past the three passes awaited here.
                harness.Publish(new SceneSettingsChanged(new SceneSettingsData()));
                renderer.Start();
                Assert.True(harness.WaitFor<IterationComplete>(i => i.Iteration >= 3));
                Assert.True(renderer.IsRendering);

                renderer.Pause();
                Assert.False(renderer.IsRendering);
                // Pause clears only IsRendering, and no further passes complete until Resume.
                AssertIdle(harness);
                var last = harness.Received<IterationComplete>().Last().Iteration;
                renderer.Resume();
                Assert.True(harness.WaitFor<IterationComplete>(i => i.Iteration > last));

                // a restart clears the passes, so the count begins again
                harness.ClearReceived();
                renderer.Restart();
                Assert.True(harness.WaitFor<IterationComplete>(i => i.Iteration == 1));

                renderer.Stop();
                // Stop clears IsStarted as well, unlike Pause.
                Assert.False(renderer.IsStarted);
                AssertIdle(harness);
                harness.ClearReceived();
                renderer.Start();
                Assert.True(harness.WaitFor<IterationComplete>(i => i.Iteration == 1));

                // A stop right after a start cancels the start still pending.
                renderer.Stop();
                renderer.Start();
                renderer.Stop();
                AssertIdle(harness);
                Assert.False(renderer.IsStarted);

                // Once Terminate has run, Start no longer restarts the loop, as the AssertIdle
                // that follows shows.
                renderer.Terminate(5000);
                Assert.False(renderer.IsStarted);
                renderer.Start();
                AssertIdle(harness);

                var terminating = 0;
                // TerminatingEvent must fire exactly once, although both the harness and the
                // renderer are disposed.
                renderer.TerminatingEvent += r => terminating++;
                // The context pointer is captured before disposal, so the test can show that it no
                // longer works: ContextRender then fails with ERROR_INVALID_OBJECT.
                var context = renderer.Context.Ptr;
                harness.Dispose();
                renderer.Dispose();
                Assert.Equal(1, terminating);
                Assert.Equal(Rpr.Status.ERROR_INVALID_OBJECT, Assert.Throws<RprException>(() => Rpr.ContextRender(context)).Status);
            }
        }

        [Fact]
        public void DisposeWithoutTerminateStopsTheRenderThread()
        {
            using (var harness = new RendererHarness())
            {
                harness.Publish(new SceneSettingsChanged(new SceneSettingsData()));
                harness.Renderer.Start();
                Assert.True(harness.WaitFor<IterationComplete>());

                // Dispose alone stops the running loop without raising a RenderError.
                harness.Renderer.Dispose();
                AssertIdle(harness);
                Assert.Empty(harness.Received<RenderError>());
            }
        }

        [Fact]
        public void TimeLimitCountsOnlyUnpausedTimeAndTheLimitSettersReplaceTheCriteria()
        {
            using (var harness = new RendererHarness())
            {
                var renderer = harness.Renderer;
                var data = new SceneSettingsData();
                data.RenderCompletion.Behavior = CompletionType.TimeLimit;
                data.RenderCompletion.TimeLimit.TimeSpan = TimeSpan.FromSeconds(1);
                harness.Publish(new SceneSettingsChanged(data));
                // The clock starts before Start. With a 1 s limit and a 1.2 s pause, finishing at
                // 1.7 s or later shows that the paused time was not counted. If it had been
                // counted, the render would finish almost at once after Resume, about 1.2 s in.
                var started = DateTime.Now;
                renderer.Start();
                Assert.True(harness.WaitFor<IterationComplete>());
                renderer.Pause();
                Thread.Sleep(1200);
                Assert.False(renderer.IsComplete);
                renderer.Resume();
                Assert.True(harness.WaitFor<RenderComplete>());
                Assert.InRange((DateTime.Now - started).TotalSeconds, 1.7, 5);
                // The final progress is near 1, with slack for timing.
                Assert.InRange(harness.Received<IterationComplete>().Last().Progress, 0.7f, 1.1f);

                // The iteration limit replaces the time limit, so the restarted render stops after
                // exactly four passes.
                renderer.SetIterationLimit(4);
                harness.ClearReceived();
                renderer.Restart();
                Assert.True(harness.WaitFor<RenderComplete>());
                Assert.Equal(new[] { 1, 2, 3, 4 }, harness.Received<IterationComplete>().Select(i => i.Iteration));

                // The time limit in turn replaces the iteration limit, so more than four passes
                // run before completion.
                renderer.SetTimeLimit(1);
                harness.ClearReceived();
                started = DateTime.Now;
                renderer.Restart();
                Assert.True(harness.WaitFor<RenderComplete>());
                Assert.InRange((DateTime.Now - started).TotalSeconds, 0.5, 4);
                Assert.True(harness.Received<IterationComplete>().Count > 4);
            }
        }

        [Fact]
        public void ChangedCompletionIsAnnouncedAndReappliedWithAnAutoSaveOnEachCompletion()
        {
            using (var harness = new RendererHarness())
            {
                var data = RendererHarness.PassLimit(3);
                data.RenderCompletion.AutoSave.Enabled = true;
                harness.Publish(new SceneSettingsChanged(data));
                harness.Renderer.Start();
                Assert.True(harness.WaitFor<RenderAutoSave>());
                // The auto-save event carries the completion's auto-save data.
                Assert.True(harness.Received<RenderAutoSave>().Single().Data.Enabled);

                // the same criteria again change nothing; a higher limit resumes the finished render
                harness.Publish(new SceneSettingsChanged(data));
                // This count includes the first announcement: publishing equal data added none.
                Assert.Single(harness.Received<RenderCompletionChanged>());
                data = RendererHarness.PassLimit(6);
                data.RenderCompletion.AutoSave.Enabled = true;
                // Raising the limit from 3 to 6 continues the finished render without a restart.
                // Iterations therefore run 1 to 6 in one sequence, with a second completion and
                // auto-save.
                harness.Publish(new SceneSettingsChanged(data));
                Assert.Equal(2, harness.Received<RenderCompletionChanged>().Count);
                Assert.True(harness.WaitFor<RenderAutoSave>(a => harness.Received<RenderAutoSave>().Count == 2));
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, harness.Received<IterationComplete>().Select(i => i.Iteration));
                Assert.Equal(2, harness.Received<RenderComplete>().Count);
                Assert.True(harness.Renderer.IsComplete);
            }
        }

        [Fact]
        public void RendererFailuresBecomeRenderErrorAndEndTheLoop()
        {
            // a renderer call on an object the caller has disposed fails with its status
            using (var harness = new RendererHarness())
            {
                var output = AddOutput(harness, withAovs: true);
                harness.Publish(new SceneSettingsChanged(new SceneSettingsData()));
                harness.Renderer.Start();
                Assert.True(harness.WaitFor<IterationComplete>());
                harness.Renderer.Pause();
                Thread.Sleep(100);
                // The output buffer is disposed while the loop is paused, so the first pass after
                // Resume uses a disposed object.
                output.Dispose();
                harness.Renderer.Resume();

                Assert.True(harness.WaitFor<RenderError>());
                var error = harness.Received<RenderError>().Single();
                Assert.Equal("Invalid object", error.Name);
                // This failure is not critical, but it still ends the loop, so IsStarted becomes
                // false.
                Assert.False(error.IsCritical);
                AssertIdle(harness);
                Assert.False(harness.Renderer.IsStarted);
            }

            // any other failure: the output composite without the AOVs it reads
            using (var harness = new RendererHarness())
            {
                // Start is never called: publishing the settings alone leads to the critical error
                // awaited below.
                AddOutput(harness, withAovs: false);
                harness.Publish(new SceneSettingsChanged(new SceneSettingsData()));

                Assert.True(harness.WaitFor<RenderError>());
                var error = harness.Received<RenderError>().Single();
                Assert.Equal("Unknown error", error.Name);
                Assert.True(error.IsCritical);
            }
        }

        private static RprOutputFrameBuffer AddOutput(RendererHarness harness, bool withAovs)
        {
            if (withAovs)
            {
                // These are the AOVs the output composite reads. The second harness leaves them
                // out to make it fail.
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.BACKGROUND, true);
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.OPACITY, true);
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.SHADOW_CATCHER, true);
            }

            var output = new RprOutputFrameBuffer(harness.Renderer.Context);
            // The composite is registered under the name "output", and the caller keeps it so it
            // can be disposed later.
            harness.Renderer.AddCompositeFrameBuffer("output", output);
            return output;
        }

        /// <summary>
        /// Asserts that no pass completes once a pass in flight has ended.
        /// </summary>
        private static void AssertIdle(RendererHarness harness)
        {
            // The first sleep lets a pass already in flight finish. The iteration count must then
            // stay unchanged through the next 250 ms.
            Thread.Sleep(100);
            var count = harness.Received<IterationComplete>().Count;
            Thread.Sleep(250);
            Assert.Equal(count, harness.Received<IterationComplete>().Count);
        }
    }
}
