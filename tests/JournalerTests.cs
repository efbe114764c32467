/*
 * Checks the journaler that records solver sessions. Each test runs a session with a Journaler
 * added to DCM2's process-wide list, then reads the XML journal it wrote under a fresh temp
 * folder. The helpers below read the journal's top-level Call elements, their func attributes and
 * their numbered in-arguments. The tests cover what one call records, the Xmit snapshots, replay,
 * nesting of callbacks, task order, and adding, removing and disposing a journaler. Run pairs
 * every AddJournaler with a RemoveJournaler in a finally, so a failing session does not leave the
 * journaler attached for the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DraveVia;
using Xunit;

public class JournalerTests
{
    private static string NewFolder()
    {
        // A GUID-named folder under the temp path, so each run gets its own folder and no test
        // reads another's journal.
        return Path.Combine(Path.GetTempPath(), "JournalerTests", Guid.NewGuid().ToString("N"));
    }

    /// <summary>Journals the session into a new folder and returns the folder.</summary>
    private static string Run(Action session, bool xmitEvaluates = false, List<MethodBase> xmitMethods = null)
    {
        string folder = NewFolder();
        // The method-list overload is used whenever a list is given. The using disposes the
        // journaler after it has been removed, which closes its journals before Load reads them.
        using (var journaler = (xmitMethods != null) ? new Journaler(folder, "t", xmitMethods) : new Journaler(folder, "t", xmitEvaluates))
        {
            DCM2.AddJournaler(journaler);
            try
            {
                session();
            }
            finally
            {
                DCM2.RemoveJournaler(journaler);
            }
        }
        return folder;
    }

    private static string JournalFile(string folder, int index = 0)
    {
        // The index numbers the journal files by solver: in DisposeClosesEveryJournal the first
        // DCM2 writes t.NETjou0.xml and the second writes t.NETjou1.xml.
        return Path.Combine(folder, "t.NETjou" + index + ".xml");
    }

    private static XElement Load(string folder, int index = 0)
    {
        return XDocument.Load(JournalFile(folder, index)).Root;
    }

    private static string[] Funcs(XElement parent)
    {
        // Only direct Call children are listed, so calls journaled inside a callback do not show
        // at this level.
        return parent.Elements("Call").Select(c => (string)c.Attribute("func")).ToArray();
    }

    private static string Param(XElement call, int index)
    {
        return call.Element("InArgs").Element("Param" + index).Value;
    }

    [Fact]
    public void JournalsCallsArgumentsReturnsUidMappingsAndHeader()
    {
        string folder = Run(() =>
        {
            var dcm = new DCM2();
            dcm.MoveAndEvaluate(dcm.AddPoint("tip", 1, 2, false), 3, 4);
        });
        XElement root = Load(folder);
        Assert.Equal(new[] { "DCM2..ctor", "DCM2.AddPoint", "DCM2.MoveAndEvaluate" }, Funcs(root));
        XElement add = root.Elements("Call").ElementAt(1), move = root.Elements("Call").ElementAt(2);
        Assert.Equal("tip", Param(add, 0));
        Assert.Equal(2.0, double.Parse(Param(add, 2)));
        Assert.Equal("False", Param(add, 3));
        string point = add.Element("return").Value;
        // A UID argument is written as the text its object was returned with, followed by the
        // object's label. AddPoint returned point, so the point labelled tip appears as point +
        // "tip".
        Assert.Equal(point + "tip", Param(move, 0));
        // The value is parsed and reformatted because the journal writes doubles in exponent form,
        // such as 1.00000000000000000e+000 in the replay test.
        Assert.Equal("4", double.Parse(move.Element("OutArgs").Element("Param2").Value).ToString());
        Assert.Equal("Solved", move.Element("return").Value);
        // Each UID gets a UIDMapping to a nonzero native pointer, and this includes the solver's
        // own UID from the constructor's return.
        Assert.Contains(root.Elements("UIDMapping"), m => (string)m.Attribute("uid") == point && (string)m.Attribute("native_pointer") != "0");
        Assert.Contains(root.Elements("UIDMapping"), m => (string)m.Attribute("uid") == root.Element("Call").Element("return").Value);
        // The header is the journal's single XML comment.
        string header = root.Nodes().OfType<XComment>().Single().Value;
        Assert.Contains("DCM2 version", header);
        Assert.Matches(@"CPU Name +: \S", header);
        Assert.Matches(@"Memory +: [1-9][0-9.]*GB, free [0-9.]+GB", header);
    }

    [Fact]
    public void EvaluationsEmbedSnapshotsThatExtractXmitsWrites()
    {
        string folder = Run(() =>
        {
            var dcm = new DCM2();
            dcm.MoveAndEvaluate(dcm.AddPoint("p", 0, 0, false), 5, 6);
        }, true);
        // With xmitEvaluates true, MoveAndEvaluate records a Start snapshot before it runs and an
        // End snapshot after it.
        Assert.Equal(new[] { "Start", "End" }, Load(folder).Elements("Xmit").Select(x => (string)x.Attribute("when")));
        List<string> files = Journaler.ExtractXmits(JournalFile(folder));
        try
        {
            // The names are the lowercased method name, an index, and _start or _end. The snapshot
            // text holds the point's label and coordinates: 0 0 before the move and 5 6 after it.
            Assert.Equal(new[] { "moveandevaluate0_start.xmt", "moveandevaluate0_end.xmt" }, files);
            Assert.Contains("p 0 0", File.ReadAllText(files[0]));
            Assert.Contains("p 5 6", File.ReadAllText(files[1]));
        }
        finally
        {
            files.ForEach(File.Delete);
        }

        // A constructor gets only an End snapshot.
        files = Journaler.ExtractXmits(JournalFile(Run(() => new DCM2(), xmitMethods: new List<MethodBase> { typeof(DCM2).GetConstructor(Type.EmptyTypes) })));
        // The files are deleted before the assertion, so a failing assertion leaves none behind.
        files.ForEach(File.Delete);
        Assert.Equal(new[] { ".ctor0_end.xmt" }, files);
    }

    /// <summary>Calls, in-args and returns, with UIDs reduced to their labels.</summary>
    private static string[] TopLevelCalls(XElement root)
    {
        // A UID value such as 12.corner becomes #corner, so the first run and the replay compare
        // equal even though each hands out its own UIDs. System-typed values, such as doubles and
        // booleans, are compared as written.
        return root.Elements("Call").Select(c => (string)c.Attribute("func") + "(" + string.Join(",",
            c.Element("InArgs").Elements().Concat(c.Elements("return")).Select(p => ((string)p.Attribute("type")).StartsWith("System.") ?
                p.Value : Regex.Replace(p.Value, @"^\d+\.", "#"))) + ")").ToArray();
    }

    [Fact]
    public void ReplayPlaysTheJournalsCallsAgain()
    {
        string folder = Run(() =>
        {
            var dcm = new DCM2();
            // Setting Frustum is not journaled. The five calls are the constructor, the two
            // AddPoints and the two evaluations.
            dcm.Frustum = new DCM2.FrustumDelegates { Transform = (p, x, y) => { } };
            var corner = dcm.AddPoint("corner", 0, 0, true);
            var free = dcm.AddPoint(null, 1, 2, false);
            dcm.MoveAndEvaluate(corner, 1, 1);
            dcm.DynamicEvaluate(free, 3, 5, 2);
        });
        // Replay is run inside Run, so the calls it plays again are journaled into a second folder
        // and can be compared call by call.
        string replay = Run(() => Journaler.Replay(JournalFile(folder)));
        string[] calls = TopLevelCalls(Load(folder));
        Assert.Equal(5, calls.Length);
        Assert.Contains("DCM2.MoveAndEvaluate(#corner,1.00000000000000000e+000,1.00000000000000000e+000,Unchanged)", calls);
        Assert.Equal(calls, TopLevelCalls(Load(replay)));
    }

    [Fact]
    public void OnlyTheOutermostSolverCallAndItsCallbacksAreJournaled()
    {
        string folder = Run(() =>
        {
            var dcm = new DCM2();
            bool added = false;
            dcm.Frustum = new DCM2.FrustumDelegates
            {
                Transform = (p, x, y) =>
                {
                    // A call the application makes from a callback is journaled inside it.
                    if (!added)
                    {
                        // The flag limits the callback to one AddPoint, however many times the
                        // solve calls Transform.
                        added = true;
                        dcm.AddPoint("q", x, y, true);
                    }
                }
            };
            dcm.AddPoint("p", 0, 0, false);
            dcm.ReEvaluate();
        });
        XElement root = Load(folder);
        Assert.Equal(new[] { "DCM2..ctor", "DCM2.AddPoint", "DCM2.ReEvaluate" }, Funcs(root));
        // ReEvaluate's own Evaluate is skipped; the callback it makes is journaled inside it.
        XElement reEvaluate = root.Elements("Call").Last();
        Assert.Equal(new[] { "FrustumDelegates.TransformCallback.Invoke" }, Funcs(reEvaluate));
        Assert.Equal(new[] { "DCM2.AddPoint" }, Funcs(reEvaluate.Element("Call")));
        Assert.DoesNotContain(root.Descendants("Call"), c => (string)c.Attribute("func") == "DCM2.Evaluate");
        Assert.Equal("Solved", reEvaluate.Element("return").Value);
    }

    [Fact]
    public void TaskBuffersAreSplicedInTaskOrder()
    {
        string folder = Run(() =>
        {
            var dcm = new DCM2();
            dcm.Frustum = new DCM2.FrustumDelegates
            {
                RunTasks = (solver, tasks) =>
                {
                    // The tasks run last to first here, yet the journal lists them 0, 1, 2,
                    // because each task's calls are spliced back in task order.
                    for (int task = tasks.NumberOfTasks - 1; task >= 0; --task)
                    {
                        solver.RunTask(tasks, task);
                    }
                }
            };
            dcm.AddPoint("a", 0, 0, false);
            dcm.AddPoint("b", 0, 0, false);
            dcm.AddPoint("c", 0, 0, false);
            dcm.ReEvaluate();
        });
        XElement run = Load(folder).Elements("Call").Last().Element("Call");
        Assert.Equal("FrustumDelegates.RunTasksCallback.Invoke", (string)run.Attribute("func"));
        // Param1 of each RunTask call is the task index.
        Assert.Equal(new[] { "0", "1", "2" }, run.Elements("Call").Select(c => Param(c, 1)));
        Assert.NotNull(run.Element("OutArgs"));
    }

    [Fact]
    public void LoggerRefusesASecondAddAndAnUnknownRemove()
    {
        string folder = NewFolder();
        string kept = Run(() =>
        {
            using (var journaler = new Journaler(folder, "t"))
            {
                // Removing a journaler that was never added throws, and so does adding one twice.
                // Assert.Throws needs the exact type Exception.
                Assert.Throws<Exception>(() => DCM2.RemoveJournaler(journaler));
                DCM2.AddJournaler(journaler);
                try
                {
                    Assert.Throws<Exception>(() => DCM2.AddJournaler(journaler));
                }
                finally
                {
                    DCM2.RemoveJournaler(journaler);
                }
                // This solver is created after the removal, so only the outer Run's journaler
                // records it, and folder stays without files.
                new DCM2();
            }
        });
        // The journaler that stayed added journals the solver; the removed one doesn't.
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Equal(new[] { "DCM2..ctor" }, Funcs(Load(kept)));
    }

    [Fact]
    public void DisposeClosesEveryJournal()
    {
        string folder = NewFolder();
        var journaler = new Journaler(folder, "t");
        DCM2.AddJournaler(journaler);
        try
        {
            // first writes journal 0; the second solver writes journal 1.
            var first = new DCM2();
            new DCM2().Evaluate();
            // After Dispose, first.Evaluate is no longer recorded, so journal 0 holds only the
            // constructor.
            journaler.Dispose();
            first.Evaluate();
        }
        finally
        {
            // A second Dispose must not throw. RemoveJournaler throws for a journaler that is not
            // added, so its success on the next line shows that Dispose left the journaler added.
            journaler.Dispose();
            DCM2.RemoveJournaler(journaler);
        }
        Assert.Equal(new[] { "DCM2..ctor" }, Funcs(Load(folder, 0)));
        Assert.Equal(new[] { "DCM2..ctor", "DCM2.Evaluate" }, Funcs(Load(folder, 1)));
    }
}
