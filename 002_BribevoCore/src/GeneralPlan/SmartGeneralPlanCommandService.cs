/*
 * Starts the general-plan LISP routines inside the CAD host. Each public Run or Open method passes
 * a LISP command name and a display name to RunLispCommand. RunLispCommand sends a load expression
 * plus the command to the host's command executor and reports through the host message service and
 * the diagnostic log. The LISP file path is resolved once, in the constructor. The explicit path
 * wins if it exists; otherwise the search tries the assembly directory, the application base
 * directory and the current directory, and climbs each toward the root. An empty resolved path is
 * not an error at construction; it only makes every command report a missing file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Ui;

namespace Bribevo.Core.GeneralPlan
{
    public sealed class SmartGeneralPlanCommandService
    {
        private readonly ICadHostEnvironment _environment;
        private readonly string _lispPath;

        public SmartGeneralPlanCommandService(ICadHostEnvironment environment, string lispPath)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            // The path is fixed here for the life of the instance, and a file added later at a
            // probed location is not picked up.
            _lispPath = ResolveDefaultLispPath(lispPath);
        }

        public string LispPath => _lispPath;
        /// <summary>
        /// The file's existence is checked again on every call, so a file deleted after
        /// construction is reported as missing.
        /// </summary>
        public bool HasLispFile => !string.IsNullOrWhiteSpace(_lispPath) && File.Exists(_lispPath);

        public void OpenMain()
        {
            RunLispCommand("BRIBEVO_MAIN", "智慧总图主入口");
        }

        public void RunIndex()
        {
            RunLispCommand("BRIBEVO_INDEX", "经济指标");
        }

        public void RunLayerCheck()
        {
            RunLispCommand("BRIBEVO_LAYER_CHECK", "图层预检");
        }

        public void RunRetreat()
        {
            RunLispCommand("BRIBEVO_RETREAT", "退界检查");
        }

        public void RunFire()
        {
            RunLispCommand("BRIBEVO_FIRE", "消防间距");
        }

        public void RunSpacingCheck()
        {
            RunLispCommand("BRIBEVO_SPACING_CHECK", "间距核查");
        }

        public void RunAll()
        {
            RunLispCommand("BRIBEVO_ALL", "一键总审");
        }

        public void RunSettings()
        {
            RunLispCommand("BRIBEVO_SETTING", "总图设置");
        }

        public void RunEnsureLayers()
        {
            RunLispCommand("BRIBEVO_ENSURE_LAYERS", "总图标准图层");
        }

        public void RunDataPreRecognize()
        {
            RunLispCommand("BRIBEVO_DATA_PRE_RECOGNIZE", "数据预识别");
        }

        /// <summary>
        /// Resolution order is the preferred path, then each probe directory in turn. The first
        /// directory whose search succeeds wins, and an empty string means nothing was found.
        /// </summary>
        public static string ResolveDefaultLispPath(string preferredPath = null)
        {
            if (!string.IsNullOrWhiteSpace(preferredPath) && File.Exists(preferredPath))
            {
                return preferredPath;
            }

            var probeDirectories = new[]
            {
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                AppDomain.CurrentDomain.BaseDirectory ?? string.Empty,
                Environment.CurrentDirectory ?? string.Empty
            };

            foreach (var directory in probeDirectories)
            {
                var discovered = DiscoverLispPath(directory);
                if (!string.IsNullOrWhiteSpace(discovered))
                {
                    return discovered;
                }
            }

            return string.Empty;
        }

        private void RunLispCommand(string commandName, string displayName)
        {
            // Without the file, nothing is sent to the host. Only a log entry and a user message
            // are written.
            if (!HasLispFile)
            {
                UiPanelDiagnosticLogService.Write($"SmartGeneralPlan LISP missing. displayName={displayName}, command={commandName}, resolvedPath={_lispPath ?? string.Empty}");
                _environment.MessageService.WriteMessage($"{displayName} 未配置 LISP 路径。");
                return;
            }

            // Forward slashes keep the quoted path in the load expression free of backslashes.
            var normalizedPath = _lispPath.Replace("\\", "/");
            // The expression loads the file and then names the command, so the command is defined
            // before it is invoked, all in one string sent to the executor.
            var loadCommand = $"(load \"{normalizedPath}\") {commandName}";
            UiPanelDiagnosticLogService.Write($"SmartGeneralPlan LISP execute. displayName={displayName}, command={commandName}, lispPath={normalizedPath}");
            _environment.CommandExecutor.Execute(loadCommand);
            // This message is written once Execute returns, whatever the command goes on to do.
            _environment.MessageService.WriteMessage($"已启动 {displayName}");
        }

        /// <summary>
        /// At each directory level, from the start directory up to the root, a direct lisp
        /// subfolder is checked before the artifacts folder. A match nearer the start therefore
        /// beats one higher up.
        /// </summary>
        private static string DiscoverLispPath(string startDirectory)
        {
            if (string.IsNullOrWhiteSpace(startDirectory) || !Directory.Exists(startDirectory))
            {
                return string.Empty;
            }

            var current = new DirectoryInfo(startDirectory);
            while (current != null)
            {
                var directCandidate = Path.Combine(current.FullName, "lisp", "BRIBEVO_SmartGeneralPlan.lsp");
                if (File.Exists(directCandidate))
                {
                    return directCandidate;
                }

                var artifactCandidate = DiscoverArtifactLispPath(current.FullName);
                if (!string.IsNullOrWhiteSpace(artifactCandidate))
                {
                    return artifactCandidate;
                }

                current = current.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects candidate files from every matching publish_* and validation_* folder, then
        /// returns the one written most recently. Example: if validation_x/install/lisp holds a
        /// newer file than publish_y/lisp, the validation copy is chosen. On equal times, the
        /// earlier collection order below decides, because OrderByDescending is stable.
        /// </summary>
        private static string DiscoverArtifactLispPath(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory))
            {
                return string.Empty;
            }

            var artifactsRoot = Path.Combine(rootDirectory, "artifacts");
            if (!Directory.Exists(artifactsRoot))
            {
                return string.Empty;
            }

            var candidates = new System.Collections.Generic.List<string>();

            CollectArtifactCandidates(artifactsRoot, "publish_*", Path.Combine("PrinoRoMultiCadCompat", "lisp", "BRIBEVO_SmartGeneralPlan.lsp"), candidates);
            CollectArtifactCandidates(artifactsRoot, "publish_*", Path.Combine("lisp", "BRIBEVO_SmartGeneralPlan.lsp"), candidates);
            CollectArtifactCandidates(artifactsRoot, "validation_*", Path.Combine("install", "lisp", "BRIBEVO_SmartGeneralPlan.lsp"), candidates);
            CollectArtifactCandidates(artifactsRoot, "validation_*", Path.Combine("rollback", "lisp", "BRIBEVO_SmartGeneralPlan.lsp"), candidates);

            return candidates
                .Where(File.Exists)
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Only immediate children of artifactsRoot that match the pattern are searched, and only
        /// files that exist are added.
        /// </summary>
        private static void CollectArtifactCandidates(string artifactsRoot, string directoryPattern, string relativeFilePath, System.Collections.Generic.ICollection<string> result)
        {
            foreach (var directory in Directory.GetDirectories(artifactsRoot, directoryPattern, SearchOption.TopDirectoryOnly))
            {
                var candidatePath = Path.Combine(directory, relativeFilePath);
                if (File.Exists(candidatePath))
                {
                    result.Add(candidatePath);
                }
            }
        }
    }
}
