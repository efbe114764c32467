// Uses DraveVia as a caller would: journals a small DCM2 session into a folder with snapshots on,
// extracts the snapshots with Journaler.ExtractXmits, and replays the journal into a second folder.
using System;
using System.IO;
using DraveVia;

class Program
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "JournalExample"));
        string session = Path.Combine(folder, "session"), replay = Path.Combine(folder, "replay");
        using (var journaler = new Journaler(session, "session", true))
        {
            DCM2.AddJournaler(journaler);
            var dcm = new DCM2();
            dcm.Frustum = new DCM2.FrustumDelegates
            {
                Transform = (point, x, y) => Console.WriteLine(point.Name + " moved to (" + x + ", " + y + ")"),
                RunTasks = (solver, tasks) =>
                {
                    for (int task = 0; task < tasks.NumberOfTasks; ++task)
                    {
                        solver.RunTask(tasks, task);
                    }
                }
            };
            dcm.AddPoint("corner", 0, 0, true);
            var tip = dcm.AddPoint("tip", 1, 2, false);
            dcm.MoveAndEvaluate(tip, 3, 4);
            dcm.DynamicEvaluate(tip, 5, 5, 2);
            dcm.ReEvaluate();
            DCM2.RemoveJournaler(journaler);
        }
        string journal = Path.Combine(session, "session.NETjou0.xml");
        Console.WriteLine("Journal: " + journal);
        // ExtractXmits writes the snapshot files into the current directory.
        Directory.SetCurrentDirectory(session);
        foreach (string snapshot in Journaler.ExtractXmits(journal))
        {
            Console.WriteLine("Snapshot: " + Path.Combine(session, snapshot));
        }
        using (var journaler = new Journaler(replay, "replay"))
        {
            DCM2.AddJournaler(journaler);
            Journaler.Replay(journal);
            DCM2.RemoveJournaler(journaler);
        }
        Console.WriteLine("Replay journal: " + Path.Combine(replay, "replay.NETjou0.xml"));
    }
}
