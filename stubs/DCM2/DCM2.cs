// Plain stand-in of the DCM2 constraint solver (a native engine that can't be had), compiled
// into DraveVia. It keeps named points, moves them when it evaluates, calls the application back
// through FrustumDelegates, and reports each call of its API to the internal Logger (enter and
// leave), so that a Journaler added with AddJournaler journals it. The queries the journal
// itself makes (GetVersion, DebugXmitOpts, GetUnmanagedPointer, SetJournalLabel) do not report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;

namespace DraveVia
{
    public class DCM2
    {
        internal static readonly Logger Logger = new Logger();

        /// <summary>Journals the calls into every solver made from now on, until RemoveJournaler.</summary>
        public static void AddJournaler(Journaler journaler)
        {
            Logger.Add(journaler);
        }
        public static void RemoveJournaler(Journaler journaler)
        {
            Logger.Remove(journaler);
        }

        public enum Result { Solved, Unchanged }

        public class VersionInfo
        {
            public readonly int Major, Minor;
            public VersionInfo(int major, int minor)
            {
                Major = major;
                Minor = minor;
            }
            public override string ToString()
            {
                return Major + "." + Minor;
            }
        }
        /// <summary>Spline and conic geometry data: the stand-in has no such geometry.</summary>
        public class BSData { }
        public class ConicData { }

        /// <summary>The application's callbacks, which the solver calls while it evaluates.</summary>
        public class FrustumDelegates
        {
            public delegate void TransformCallback(Point point, double x, double y);
            /// <summary>Runs each task of the set by calling RunTask(tasks, index), in any order.</summary>
            public delegate void RunTasksCallback(DCM2 dcm, TaskSet tasks);
            public TransformCallback Transform;
            public RunTasksCallback RunTasks;
        }

        public class Point
        {
            internal double TargetX, TargetY;
            internal bool Moving;
            internal Point(string name, double x, double y, bool isFixed)
            {
                Name = name;
                X = TargetX = x;
                Y = TargetY = y;
                IsFixed = isFixed;
            }
            public string Name { get; }
            public double X { get; internal set; }
            public double Y { get; internal set; }
            public bool IsFixed { get; }
        }

        /// <summary>One task per point that an evaluation moves.</summary>
        public class TaskSet : IMultipleTasks
        {
            internal readonly List<Point> Points;
            internal TaskSet(List<Point> points)
            {
                Points = points;
            }
            public int NumberOfTasks
            {
                get { return Points.Count; }
            }
        }

        internal readonly IntPtr ds;
        private readonly Dictionary<object, IntPtr> handles = new Dictionary<object, IntPtr>();
        private readonly List<Point> points = new List<Point>();
        private int evaluations;
        public FrustumDelegates Frustum { get; set; }

        public DCM2()
        {
            MethodBase method = MethodBase.GetCurrentMethod();
            Logger.FunctionEnter(this, method);
            ds = Handle(this);
            Logger.FunctionLeave(this, method, this);
        }

        public Point AddPoint(string name, double x, double y, bool isFixed)
        {
            return Report(MethodBase.GetCurrentMethod(), () =>
            {
                var point = new Point(name, x, y, isFixed);
                points.Add(point);
                Handle(point);
                return point;
            }, name, x, y, isFixed);
        }

        /// <summary>Moves every point that has a new target, one task per point.</summary>
        public Result Evaluate()
        {
            return Report(MethodBase.GetCurrentMethod(), () =>
            {
                ++evaluations;
                var tasks = new TaskSet(points.Where(p => p.Moving).ToList());
                if (tasks.NumberOfTasks == 0)
                {
                    return Result.Unchanged;
                }
                Handle(tasks);
                if (Frustum?.RunTasks != null)
                {
                    Callback(Frustum.RunTasks, this, tasks);
                }
                else
                {
                    for (int i = 0; i < tasks.NumberOfTasks; ++i)
                    {
                        Solve(tasks, i);
                    }
                }
                foreach (var point in tasks.Points)
                {
                    Callback(Frustum?.Transform, point, point.X, point.Y);
                }
                return Result.Solved;
            });
        }

        /// <summary>Evaluates every free point again.</summary>
        public Result ReEvaluate()
        {
            return Report(MethodBase.GetCurrentMethod(), () =>
            {
                foreach (var point in points.Where(p => !p.IsFixed))
                {
                    point.Moving = true;
                }
                return Evaluate();
            });
        }

        public Result MoveAndEvaluate(Point point, double x, double y)
        {
            return Report(MethodBase.GetCurrentMethod(), () =>
            {
                Target(point, x, y);
                return Evaluate();
            }, point, x, y);
        }

        /// <summary>Drags the point to (x, y) in equal steps, evaluating after each.</summary>
        public Result DynamicEvaluate(Point point, double x, double y, int steps)
        {
            return Report(MethodBase.GetCurrentMethod(), () =>
            {
                double x0 = point.X, y0 = point.Y;
                Result result = Result.Unchanged;
                for (int step = 1; step <= steps; ++step)
                {
                    Target(point, x0 + (x - x0) * step / steps, y0 + (y - y0) * step / steps);
                    result = Evaluate();
                }
                return result;
            }, point, x, y, steps);
        }

        public void RunTask(TaskSet tasks, int task)
        {
            Report<object>(MethodBase.GetCurrentMethod(), () =>
            {
                Solve(tasks, task);
                return null;
            }, tasks, task);
        }

        public VersionInfo GetVersion()
        {
            return new VersionInfo(0, 1);
        }

        /// <summary>Writes a snapshot of the solver's state to the file.</summary>
        internal bool DebugXmitOpts(string file)
        {
            try
            {
                File.WriteAllLines(file, new[] { "DCM2 " + GetVersion() + ", evaluations " + evaluations }.Concat(
                    points.Select(p => p.Name + " " + p.X.ToString("R") + " " + p.Y.ToString("R") + (p.IsFixed ? " fixed" : ""))));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        internal IntPtr GetUnmanagedPointer(object obj)
        {
            return handles.TryGetValue(obj, out IntPtr handle) ? handle : IntPtr.Zero;
        }

        /// <summary>Labels the points that the journal already knows with their names.</summary>
        internal void SetJournalLabel(Journaler journaler, XmlWriter writer, MethodBase method, bool entering, object retVal, object[] args)
        {
            foreach (var point in args.Append(retVal).OfType<Point>())
            {
                if (journaler.UIDHash.TryGetValue(point, out JournalObject known))
                {
                    known.Label = point.Name;
                }
            }
        }

        private void Target(Point point, double x, double y)
        {
            if (!point.IsFixed)
            {
                point.TargetX = x;
                point.TargetY = y;
                point.Moving = true;
            }
        }

        private static void Solve(TaskSet tasks, int task)
        {
            Point point = tasks.Points[task];
            point.X = point.TargetX;
            point.Y = point.TargetY;
            point.Moving = false;
        }

        private IntPtr Handle(object obj)
        {
            IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(obj, GCHandleType.Weak));
            handles.Add(obj, handle);
            return handle;
        }

        private T Report<T>(MethodBase method, Func<T> body, params object[] args)
        {
            Logger.FunctionEnter(this, method, args);
            T result = body();
            Logger.FunctionLeave(this, method, result, args);
            return result;
        }

        private void Callback(Delegate callback, params object[] args)
        {
            if (callback == null)
            {
                return;
            }
            MethodBase method = callback.GetType().GetMethod("Invoke");
            Logger.FrustumFunctionCall(this, method, args);
            callback.DynamicInvoke(args);
            Logger.FrustumFunctionLeave(this, method, null, args);
        }
    }
}
