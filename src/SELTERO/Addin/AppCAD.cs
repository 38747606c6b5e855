/*
 * The entry point AutoCAD calls when the add-in loads. It stores the host version, loads the
 * configuration, and hands ribbon creation to the Idle event. Each Idle tick tries to build the
 * tab until one try succeeds or six tries have failed. Each startup step has its own try block, so
 * a failure in one still lets the others run. ForceRibbon gives the same builder a manual retry.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using SELTERO.Addin.Services;

namespace SELTERO.Addin {
  public class AppCAD : IExtensionApplication {
    private const int MaxRibbonAttempts = 6;
    private static int _ribbonAttempts = 0;

    public void Initialize() {
      try {
        AddinLog.Info("Initialize() begin");
        // The stored version is what CadToolSchemas.SystemPrompt puts into the prompt.
        Config.AutoCadVersion = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString();
        Config.Load();
      } catch (System.Exception ex) {
        AddinLog.Error("Config.Load failed: " + ex);
      }

      try {
        // Building waits for Idle because RibbonBuilder returns false while the ribbon or its tabs
        // are not available yet.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdleAddRibbon;
        AddinLog.Info("Subscribed to Idle.");
      } catch (System.Exception ex) {
        AddinLog.Error("Could not subscribe Idle: " + ex);
      }

      try {
        var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        if (dm != null && dm.MdiActiveDocument != null)
          dm.MdiActiveDocument.Editor.WriteMessage("\nBIM-AI for AutoCAD loaded. Type BIMAI to start.\n");
      } catch { /* editor might not be ready */ }
    }

    public void Terminate() { }

    private static void OnIdleAddRibbon(object sender, EventArgs e) {
      try {
        AddinLog.Info("OnIdleAddRibbon tick " + _ribbonAttempts);
        // Unsubscribing on success stops the builder from running on every later idle tick.
        if (RibbonBuilder.TryCreate()) {
          Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleAddRibbon;
        } else {
          _ribbonAttempts++;
          // After six false results the handler detaches, and only ForceRibbon can retry after
          // that. An exception skips the increment, so ticks that throw do not count toward the
          // limit.
          if (_ribbonAttempts >= MaxRibbonAttempts) {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleAddRibbon;
          }
        }
      } catch (System.Exception ex) {
        AddinLog.Error("OnIdleAddRibbon failed: " + ex);
      }
    }

    public static void ForceRibbon() {
      try {
        if (RibbonBuilder.TryCreate())
          AddinLog.Info("Ribbon created via ForceRibbon.");
        else
          AddinLog.Info("ForceRibbon: ribbon not available yet.");
      } catch (System.Exception ex) {
        AddinLog.Error("ForceRibbon failed: " + ex);
      }
    }
  }
}
