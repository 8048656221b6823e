// Test helper: runs ZallaDor.exe's own Main in this process, so that ZallaDor reads this process's
// arguments, and does on its windows, in order, what the arguments that do not start with '-' say:
//   Form.Control        click the button once it is visible and enabled
//   Form.Control=text   type text into it
//   Form.Control?text   wait until it is visible and its text starts with text
//   Form.Close          close the window (".Close": a message box, which has no name)
//   Form.^+S            press Ctrl+Shift+S in the window
//   wait                wait for a line on standard input
// It prints "done N" after the Nth step.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Driver
{
    static string[] _steps;
    static int _done;
    static int _lines;
    static int _waits;

    [STAThread]
    static void Main(string[] args)
    {
        _steps = args.Where(a => !a.StartsWith("-")).ToArray();
        new Thread(() => { while (Console.ReadLine() != null) Interlocked.Increment(ref _lines); }) { IsBackground = true }.Start();
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            if (_done < _steps.Length && Try(_steps[_done]))
                Console.WriteLine("done " + ++_done);
        };
        timer.Start();
        AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZallaDor.exe"));
    }

    static bool Try(string step)
    {
        if (step == "wait")
            return _waits < _lines && ++_waits > 0;

        int dot = step.IndexOf('.');
        Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == step.Substring(0, dot) && f.Visible);
        string rest = step.Substring(dot + 1);
        if (form == null)
            return false;
        if (rest == "Close" || rest == "^+S")
        {
            form.BeginInvoke(new Action(() =>
            {
                if (rest == "Close")
                    form.Close();
                else
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(Keys.Control | Keys.Shift | Keys.S) });
            }));
            return true;
        }

        int op = rest.IndexOfAny(new[] { '=', '?' });
        Control control = form.Controls.Find(op < 0 ? rest : rest.Substring(0, op), true).FirstOrDefault();
        if (control == null || !control.Visible || !control.Enabled)
            return false;
        if (op < 0)
            form.BeginInvoke(new Action(((Button)control).PerformClick));
        else if (rest[op] == '=')
            control.Text = rest.Substring(op + 1);
        else
            return control.Text.StartsWith(rest.Substring(op + 1));
        return true;
    }
}
