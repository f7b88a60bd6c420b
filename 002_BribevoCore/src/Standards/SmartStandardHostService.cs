/*
 * Opens the standards dialogs inside the CAD host. The constructor builds one runtime service and
 * one rule-manager service that share the host environment, and each public method shows a modal
 * dialog fed by them.
 */
using System;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.PersonalCenter;

namespace Bribevo.Core.Standards
{
    public sealed class SmartStandardHostService
    {
        private readonly ICadHostEnvironment _environment;
        private readonly SmartStandardRuntimeService _runtimeService;
        private readonly SmartStandardRuleManagerService _ruleManagerService;

        public SmartStandardHostService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _runtimeService = new SmartStandardRuntimeService(environment);
            // The rule-manager service is given this same runtime service, so both work on one
            // runtime instance.
            _ruleManagerService = new SmartStandardRuleManagerService(_environment, _runtimeService);
        }

        public void ShowOverview()
        {
            ShowRuleManager(SmartStandardCategory.Overview);
        }

        public void ShowCategory(SmartStandardCategory category)
        {
            ShowRuleManager(category);
        }

        public void InitializeRuleLibrary()
        {
            // Initialization runs to completion before the dialog opens, and its returned text is
            // what the dialog shows.
            ShowTextDialog("示例设计 - 规则库初始化", _runtimeService.InitializeRuleLibrary());
        }

        public void ShowRuleLibraryStatus()
        {
            ShowTextDialog("示例设计 - 规则库状态", _runtimeService.BuildRuleLibraryStatus());
        }

        public void ShowProjectStandardStatus()
        {
            ShowTextDialog("示例设计 - 项目标准状态", _runtimeService.BuildProjectStandardStatus());
        }

        private static void ShowTextDialog(string title, string content)
        {
            // ShowDialog blocks until the user closes the dialog, and the using block then
            // disposes it.
            using (var dialog = new PersonalCenterTextDialog(title, content))
            {
                dialog.ShowDialog();
            }
        }

        private void ShowRuleManager(SmartStandardCategory category)
        {
            using (var dialog = new SmartStandardRuleManagerDialog(_ruleManagerService, category))
            {
                dialog.ShowDialog();
            }
        }
    }
}
