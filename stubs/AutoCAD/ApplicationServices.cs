// Stand-in for AutoCAD's .NET API (ApplicationServices, EditorInput), written for this project; not AutoCAD's code.
// Commands sent to a document run at once: each name is looked up among the loaded
// assemblies' static methods marked [CommandMethod(name)].
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Windows {
  public sealed class Window {
    public IntPtr Handle => IntPtr.Zero;
  }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core {
  public static class Application {
    public static Version Version { get; } = new Version(25, 0);
    public static event EventHandler Idle;
    public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    public static void ShowAlertDialog(string message) { Console.WriteLine(message); }

    // The host's part: AutoCAD raises Idle when it waits for input.
    public static void RaiseIdle() { Idle?.Invoke(null, EventArgs.Empty); }
  }
}

namespace Autodesk.AutoCAD.ApplicationServices {
  public sealed class DocumentCollection {
    public Document MdiActiveDocument { get; set; }
  }

  public sealed class Document {
    public Document(string name, Database database) {
      Name = name;
      Database = database;
      Editor = new Editor();
    }

    public string Name { get; }
    public Database Database { get; }
    public Editor Editor { get; }
    public Autodesk.AutoCAD.Windows.Window Window { get; } = new Autodesk.AutoCAD.Windows.Window();

    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) {
      foreach (var name in command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) {
        if (echoCommand) Editor.WriteMessage("\nCommand: " + name);
        var method = FindCommand(name);
        if (method == null) { Editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.\n"); continue; }
        try { method.Invoke(null, null); }
        catch (System.Exception ex) { Editor.WriteMessage("\n; error: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex).Message + "\n"); }
      }
    }

    private static MethodInfo FindCommand(string name) {
      string runtime = typeof(CommandMethodAttribute).Assembly.GetName().Name;
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
        if (asm.IsDynamic || !asm.GetReferencedAssemblies().Any(a => a.Name == runtime)) continue;
        Type[] types;
        try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types; }
        foreach (var type in types.Where(t => t != null)) {
          MethodInfo[] methods;
          try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); } catch { continue; }
          foreach (var m in methods)
            if (m.GetCustomAttributes<CommandMethodAttribute>(false).Any(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)))
              return m;
        }
      }
      return null;
    }
  }
}

namespace Autodesk.AutoCAD.EditorInput {
  public enum PromptStatus { OK, Cancel, Error }

  public sealed class Editor {
    private ObjectId[] _implied;

    public void WriteMessage(string message, params object[] parameter) {
      Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
    }

    public PromptSelectionResult SelectImplied() =>
      _implied != null && _implied.Length > 0
        ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_implied))
        : new PromptSelectionResult(PromptStatus.Error, null);

    public void SetImpliedSelection(ObjectId[] selectedObjects) { _implied = selectedObjects; }

    public PromptResult GetString(PromptStringOptions options) {
      WriteMessage(options.Message);
      string line = Console.In.ReadLine();
      return line == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, line);
    }
  }

  public sealed class SelectionSet {
    private readonly ObjectId[] _ids;
    internal SelectionSet(ObjectId[] ids) { _ids = (ObjectId[])ids.Clone(); }
    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
  }

  public sealed class PromptSelectionResult {
    internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
  }

  public sealed class PromptStringOptions {
    public PromptStringOptions(string message) { Message = message; }
    public string Message { get; set; }
  }

  public sealed class PromptResult {
    internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
  }
}
