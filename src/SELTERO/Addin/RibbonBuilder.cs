/*
 * Adds a "BIM-AI" ribbon tab holding one large button that starts the BIMAI command. It does all
 * of this through reflection on the AdWindows assembly. It returns false while the ribbon or its
 * tab collection is unavailable. It returns true once the tab exists, either just added or already
 * found by its Id. The optional steps (button size, icons, tab row registration, layout refresh,
 * activating the tab) each swallow their own failures, so the tab is still added when they fail.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using SELTERO.Addin.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace SELTERO.Addin {
  internal static class RibbonBuilder {
    public static bool TryCreate() {
      Assembly adWindows = null;
      // An already-loaded AdWindows is used when present. Loading by name is tried only otherwise,
      // and a failed load returns false.
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        if (asm.GetName().Name == "AdWindows") { adWindows = asm; break; }
      if (adWindows == null) {
        try { adWindows = Assembly.Load("AdWindows"); } catch { return false; }
      }

      var cmType = adWindows.GetType("Autodesk.Windows.ComponentManager");
      var ribbonProp = cmType?.GetProperty("Ribbon");

      // Ribbon is a static property, so the target passed is null.
      var ribbonObj = ribbonProp?.GetValue(null, null);
      if (ribbonObj == null) {
        AddinLog.Info("RibbonBuilder: Ribbon not ready.");
        return false;
      }

      var tabsProp = ribbonObj.GetType().GetProperty("Tabs");

      var tabsObj = tabsProp?.GetValue(ribbonObj, null);
      if (tabsObj == null) {
        AddinLog.Info("RibbonBuilder: Tabs not ready.");
        return false;
      }

      // Finding a tab whose Id is "BIMAI_TAB" returns early. This keeps repeated calls from the
      // Idle handler and ForceRibbon from adding duplicate tabs.
      var existing = (IEnumerable)tabsObj;
      foreach (var t in existing) {
        var tabId = t.GetType().GetProperty("Id")?.GetValue(t, null) as string;
        if (tabId == "BIMAI_TAB") {
          AddinLog.Info("RibbonBuilder: tab already present.");
          return true;
        }
      }

      var ribbonTabType = adWindows.GetType("Autodesk.Windows.RibbonTab");
      var sourceType    = adWindows.GetType("Autodesk.Windows.RibbonPanelSource");
      var panelType     = adWindows.GetType("Autodesk.Windows.RibbonPanel");
      var buttonType    = adWindows.GetType("Autodesk.Windows.RibbonButton");
      var itemSizeType  = adWindows.GetType("Autodesk.Windows.RibbonItemSize");

      var tab = Activator.CreateInstance(ribbonTabType);
      ribbonTabType.GetProperty("Title").SetValue(tab, "BIM-AI", null);
      // This Id must match the one the existing-tab and tab-row checks search for.
      ribbonTabType.GetProperty("Id").SetValue(tab,    "BIMAI_TAB", null);

      var source = Activator.CreateInstance(sourceType);
      sourceType.GetProperty("Title").SetValue(source, "AI CHAT", null);
      sourceType.GetProperty("Id").SetValue(source,    "BIMAI_PANEL", null);

      var panel = Activator.CreateInstance(panelType);
      panelType.GetProperty("Source").SetValue(panel, source, null);

      var btn = Activator.CreateInstance(buttonType);
      buttonType.GetProperty("Text").SetValue(btn,    "TALK TO LIVE DRAWING", null);
      buttonType.GetProperty("Id").SetValue(btn,      "BIMAI_CHAT_BTN", null);
      buttonType.GetProperty("ShowText").SetValue(btn, true, null);
      try {
        // The enum value is looked up by its name, "Large".
        var sizeEnumVal = Enum.Parse(itemSizeType, "Large");
        buttonType.GetProperty("Size").SetValue(btn, sizeEnumVal, null);
      } catch { }

      try {
        // The 32-pixel icon is for the large image and the 16-pixel icon is for the small one.
        buttonType.GetProperty("LargeImage").SetValue(btn, IconFactory.Build(32), null);
        buttonType.GetProperty("Image").SetValue(btn, IconFactory.Build(16), null);
      } catch { }

      buttonType.GetProperty("ToolTip").SetValue(btn, "Chat with the AI about the open AutoCAD drawing.", null);
      // Clicking the button calls RibbonChatCommand.Execute.
      buttonType.GetProperty("CommandHandler").SetValue(btn, new RibbonChatCommand(), null);

      var sourceItems = sourceType.GetProperty("Items")?.GetValue(source, null);
      var addMethod = sourceItems?.GetType().GetMethod("Add");
      // The null-conditional calls skip silently when Items or its Add method cannot be found, and
      // the button is then not added.
      addMethod?.Invoke(sourceItems, new object[] { btn });

      var tabPanelsProp = ribbonTabType.GetProperty("Panels");
      var tabPanels = tabPanelsProp?.GetValue(tab, null);
      var tabPanelsAdd = tabPanels?.GetType().GetMethod("Add");
      tabPanelsAdd?.Invoke(tabPanels, new object[] { panel });

      var tabsAdd = tabsObj.GetType().GetMethod("Add");
      tabsAdd?.Invoke(tabsObj, new object[] { tab });

      // Also registers the tab in the TabRow's own Tabs collection when that exists and does not
      // already hold a tab with this Id.
      try {
        var tabRowProp = ribbonObj.GetType().GetProperty("TabRow");
        var tabRowObj = tabRowProp != null ? tabRowProp.GetValue(ribbonObj, null) : null;
        if (tabRowObj != null) {
          var rowTabs = tabRowObj.GetType().GetProperty("Tabs")?.GetValue(tabRowObj, null);
          bool already = false;
          if (rowTabs != null) {
            foreach (var gt in (IEnumerable)rowTabs)
              if ((gt?.GetType().GetProperty("Id")?.GetValue(gt, null) as string) == "BIMAI_TAB") { already = true; break; }
            if (!already) rowTabs.GetType().GetMethod("Add")?.Invoke(rowTabs, new object[] { tab });
          }
        }
      } catch { }

      try {
        var updateMethod = ribbonObj.GetType().GetMethod("UpdateLayout", Type.EmptyTypes);
        if (updateMethod != null) updateMethod.Invoke(ribbonObj, null);
        var activeTabProp = ribbonObj.GetType().GetProperty("ActiveTab");
        // Makes the new tab the one shown.
        if (activeTabProp != null) activeTabProp.SetValue(ribbonObj, tab, null);
      } catch { }

      AddinLog.Info("RibbonBuilder: tab added successfully.");
      return true;
    }

    /// <summary>
    /// The button's command. CanExecute always returns true and the event accessors do nothing, so
    /// the button is never disabled.
    /// </summary>
    private sealed class RibbonChatCommand : ICommand {
      public event EventHandler CanExecuteChanged { add { } remove { } }
      public bool CanExecute(object parameter) { return true; }

      public void Execute(object parameter) {
        try {
          var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
          if (doc == null) {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("BIM-AI: No active drawing. Open a DWG and try again.");
            return;
          }
          // The trailing space acts as Enter. The flags activate the document, do not wrap up an
          // inactive document, and echo the command.
          doc.SendStringToExecute("BIMAI ", true, false, true);
        } catch (System.Exception ex) {
          // The nested try stops a failing alert from throwing out of the click handler.
          try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("BIM-AI: " + ex.Message); } catch { }
        }
      }
    }
  }
}
