// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime), written for this project; not AutoCAD's code.
using System;

namespace Autodesk.AutoCAD.Runtime {
  public interface IExtensionApplication {
    void Initialize();
    void Terminate();
  }

  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public sealed class CommandMethodAttribute : Attribute {
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    public string GlobalName { get; }
  }
}
