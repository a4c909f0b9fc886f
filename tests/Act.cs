/*
 * Drives Windows Forms controls from tests. It walks a control tree, finds controls by type and
 * predicate, and raises their protected handlers through reflection as a click or key press would.
 * Until polls a condition on the agent's UI thread through Running.On.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanmeLio.BtBattery
{
    /// <summary>What a user does in the window: finds a control, clicks it, presses a key.</summary>
    internal static class Act
    {
        /// <summary>A fresh folder for a test's files.</summary>
        public static string TempDir()
        {
            // The N format gives 32 hex digits without dashes, so each call gets a new folder;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "btb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Depth-first and lazy: each control comes before its own children.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static MainWindow Window()
        {
            // Null when no MainWindow is open; SingleOrDefault throws if two are open.
            return Application.OpenForms.OfType<MainWindow>().SingleOrDefault();
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            T found = All(root).OfType<T>().FirstOrDefault(match);
            Assert.True(found != null, "no " + typeof(T).Name + " found");
            return found;
        }

        public static Control Button(Control root, string text)
        {
            // Matches any visible control with exactly this text, taking the first in tree order.
            return Find<Control>(root, c => c.Visible && c.Text == text);
        }

        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }

        public static void Key(Control c, Keys key)
        {
            Call(c, "OnKeyDown", new KeyEventArgs(key));
            Call(c, "OnKeyUp", new KeyEventArgs(key));
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Call(object o, string method, params object[] args)
        {
            MethodInfo m = null;
            // Walks from the runtime type up through its base types with DeclaredOnly, so a
            // subclass override is found before the base method; if no type declares the method, m
            // stays null and Invoke fails.
            for (Type t = o.GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            m.Invoke(o, args);
        }

        /// <summary>Waits until the condition holds on the agent's UI thread.</summary>
        public static void Until(Running r, Func<bool> condition, int seconds = 15)
        {
            // Checks every 100 ms and fails at the first false check after the deadline.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!r.On(condition))
            {
                Assert.True(DateTime.Now < end, "condition not met within " + seconds + " s");
                Thread.Sleep(100);
            }
        }
    }
}
