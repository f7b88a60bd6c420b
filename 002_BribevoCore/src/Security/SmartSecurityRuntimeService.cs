/*
 * Produces the Chinese-language status text for a CAD plugin's security panel, and builds
 * drawing-lock material: an AutoLISP script that stores a machine-bound record with open-count and
 * day limits inside the DWG and installs a command reactor. Lock actions go through an optional
 * host bridge when one is supplied. Without a bridge, they export the script and either send a
 * load command to the host or package it beside a copied drawing. Licensing queries are delegated
 * to a validation service built over a registry store. Each protection-named entry point wraps an
 * encrypt-named one and rewrites wording only in the returned message.
 */
using System;
using System.IO;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Security
{
    /// <summary>
    /// Most public methods return display text rather than status codes. Failures that need a saved
    /// drawing or a successful bridge call surface as InvalidOperationException with a Chinese
    /// message.
    /// </summary>
    public sealed class SmartSecurityRuntimeService
    {
        /// <summary>
        /// Supplies the platform name, the current drawing name and path, and the command executor
        /// used by the script fallback.
        /// </summary>
        private readonly ICadHostEnvironment _environment;
        private readonly Bribevo.Core.Licensing.LicenseValidationService _licenseValidationService;
        /// <summary>
        /// Optional. When null, applying and packaging fall back to writing files, and applying
        /// also sends an AutoLISP load command.
        /// </summary>
        private readonly ISmartSecurityDrawingLockBridge _drawingLockBridge;

        /// <summary>
        /// Only the environment is required. Passing no bridge selects the file-based fallback
        /// paths in the apply and package methods.
        /// </summary>
        public SmartSecurityRuntimeService(ICadHostEnvironment environment, ISmartSecurityDrawingLockBridge drawingLockBridge = null)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            // The license service is created here rather than passed in, so every instance reads
            // and writes its license through the registry-backed store.
            _licenseValidationService = new Bribevo.Core.Licensing.LicenseValidationService(new Bribevo.Core.Licensing.RegistryLicenseStore());
            _drawingLockBridge = drawingLockBridge;
        }

        public string BuildOverviewSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine("智慧安全");
            builder.AppendLine("宿主: " + _environment.Platform);
            // SafeValue trims the name and substitutes the placeholder when it is null or
            // whitespace, so an untitled drawing still produces a complete line.
            builder.AppendLine("图纸: " + SafeValue(_environment.CurrentDrawingName, "(未命名)"));
            builder.AppendLine("当前阶段: 已接入三宿主真实入口，支持导出并一键加载执行 EmbedLock 锁图脚本。");
            builder.AppendLine();
            builder.AppendLine("图纸加密当前已包含:");
            builder.AppendLine("- 首次打开自动绑定当前机器指纹");
            builder.AppendLine("- 三重 XRECORD 备份存储");
            builder.AppendLine("- 打开次数递增与超限锁定");
            builder.AppendLine("- 有效天数校验与时间回拨校验");
            builder.AppendLine("- 命令反应器拦截盗图/导出类命令");
            builder.AppendLine("- 安全超限策略：违规后锁定并拦截高风险命令，不清空、不保存、不关闭原图纸");
            builder.AppendLine();
            builder.AppendLine("商用加密: 已接机器码申请、授权状态校验、模块权限检查和导出诊断。");
            builder.AppendLine("图纸保护: 已接授权仪表盘、模块保护校验和诊断导出。");
            builder.AppendLine();
            // Both directories are computed on each call. The runtime folder sits under the print
            // catalog's data directory, and the export folder sits on the desktop.
            builder.AppendLine("运行时目录: " + GetSecurityRuntimeDirectory());
            builder.AppendLine("默认导出目录: " + GetDefaultExportDirectory());
            return builder.ToString();
        }

        public string BuildCommercialSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine("智慧安全 - 商用加密");
            builder.AppendLine("当前阶段: 已接入商用授权状态、机器码申请、授权导入和模块级权限校验。");
            builder.AppendLine();
            builder.AppendLine("当前授权状态:");
            // The license service is queried again on every call, so the summary reflects any
            // activation or clear done since the last build.
            builder.AppendLine(GetCommercialStatusSummary());
            builder.AppendLine();
            builder.AppendLine("可用能力:");
            builder.AppendLine("- 生成当前机器码申请文件");
            builder.AppendLine("- 导入本地授权文件");
            builder.AppendLine("- 校验基础绘图、智慧图层、智慧云线、智慧打印等模块权限");
            builder.AppendLine("- 导出授权状态诊断");
            return builder.ToString();
        }

        public string BuildProtectionSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine("智慧安全 - " + ("图\u7EB8") + ("保\u62A4"));
            builder.AppendLine("当前阶段: 已接入" + ("图\u7EB8") + ("保\u62A4") + "真实执行链路，支持一键写入当前图纸、导出保护脚本、保护并导出图纸副本。");
            builder.AppendLine();
            builder.AppendLine("可用能力:");
            builder.AppendLine("- 读取当前图纸、宿主和机器码状态");
            builder.AppendLine("- 一键写入当前图纸保护记录");
            builder.AppendLine("- 导出图纸保护脚本到当前图纸目录或自定义目录");
            builder.AppendLine("- 保护并导出图纸副本，不修改当前源图纸");
            builder.AppendLine("- 校验各智慧模块是否具备使用权限并导出保护诊断报告");
            return builder.ToString();
        }

        public string ExportDrawingProtectionScript(SmartSecurityDrawingEncryptOptions options)
        {
            // Files written by the export keep their original wording. Only the returned message
            // passes through the rewrite, so a line such as "图纸加密脚本已导出" is shown as "图纸保护脚本已导出".
            return RewriteProtectionSummary(ExportDrawingEncryptLisp(options));
        }

        public string ExportDrawingProtectionScriptToCurrentDrawingDirectory(SmartSecurityDrawingEncryptOptions options)
        {
            return RewriteProtectionSummary(ExportDrawingEncryptLispToCurrentDrawingDirectory(options));
        }

        public string ApplyDrawingProtectionToCurrentDrawing(SmartSecurityDrawingEncryptOptions options)
        {
            return RewriteProtectionSummary(ApplyDrawingEncryptToCurrentDrawing(options));
        }

        public string ExportProtectedDrawingPackage(SmartSecurityDrawingEncryptOptions options)
        {
            return RewriteProtectionSummary(ExportEncryptedDrawingPackage(options));
        }

        public string BuildDrawingProtectionPreview(SmartSecurityDrawingEncryptOptions options)
        {
            // The preview is the full script text. The rewrite also touches the script's own
            // comment header, so the header in the preview reads differently from the one in the
            // exported .lsp.
            return RewriteProtectionSummary(BuildDrawingEncryptPreview(options));
        }

        public string BuildDrawingProtectionStatusSummary()
        {
            return RewriteProtectionSummary(BuildDrawingEncryptStatusSummary());
        }

        /// <summary>
        /// Writes three files that share a base name with no timestamp, so repeated exports for the
        /// same drawing overwrite them. For "Plan.dwg" they are Plan_EmbedLock.lsp,
        /// Plan_EmbedLock_README.txt and Plan_EmbedLock_Commands.txt.
        /// </summary>
        public string ExportDrawingEncryptLisp(SmartSecurityDrawingEncryptOptions options)
        {
            // Normalize fills defaults in place on the caller's object, and the output directory
            // is created before any path inside it is written.
            var normalized = Normalize(options);
            Directory.CreateDirectory(normalized.OutputDirectory);

            var baseName = BuildDrawingEncryptBaseName();
            var lspPath = Path.Combine(normalized.OutputDirectory, baseName + ".lsp");
            var readmePath = Path.Combine(normalized.OutputDirectory, baseName + "_README.txt");
            var commandsPath = Path.Combine(normalized.OutputDirectory, baseName + "_Commands.txt");

            // The script uses Encoding.Default while the README and command list use UTF-8. The
            // Chinese literals inside the script therefore follow whatever Encoding.Default means
            // on the running framework.
            File.WriteAllText(lspPath, BuildDrawingEncryptLisp(normalized), Encoding.Default);
            File.WriteAllText(readmePath, BuildDrawingEncryptReadme(normalized, lspPath), Encoding.UTF8);
            // The command list has one name per line and mirrors the list embedded in the script.
            File.WriteAllText(commandsPath, string.Join(Environment.NewLine, ForbiddenCommands), Encoding.UTF8);

            var builder = new StringBuilder();
            builder.AppendLine("图纸加密脚本已导出");
            builder.AppendLine("LSP: " + lspPath);
            builder.AppendLine("README: " + readmePath);
            builder.AppendLine("Commands: " + commandsPath);
            builder.AppendLine("有效天数: " + normalized.ValidDays);
            builder.AppendLine("最大打开次数: " + normalized.MaxOpenCount);
            builder.AppendLine("超限策略: 锁定并拦截高风险命令，不清空图纸");
            return builder.ToString();
        }

        /// <summary>
        /// Requires a saved drawing path. It then writes the lock either directly through the
        /// bridge or by exporting the script and telling the host to load it and run c:EmbedLock.
        /// </summary>
        public string ApplyDrawingEncryptToCurrentDrawing(SmartSecurityDrawingEncryptOptions options)
        {
            // Only the path string is checked here, not whether the file exists, unlike the
            // package export below.
            if (string.IsNullOrWhiteSpace(_environment.CurrentDrawingPath))
            {
                throw new InvalidOperationException("请先保存当前图纸，再执行一键写入锁图。");
            }

            var normalized = Normalize(options);
            if (_drawingLockBridge != null)
            {
                // The grant is seeded with the machine code computed on the .NET side together
                // with the normalized limits. The bridge receives only this grant, not the script.
                var initialGrant = SmartSecurityDrawingLockRuntime.CreateInitialGrant(
                    Bribevo.Core.Licensing.LicenseMachineCodeService.BuildMachineCode(),
                    normalized);
                string bridgeMessage;
                if (!_drawingLockBridge.TryApplyLockToCurrentDrawing(initialGrant, out bridgeMessage))
                {
                    // A failed bridge call throws. The bridge's own message is preferred, and the
                    // generic text is used only when that message is null or whitespace.
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(bridgeMessage) ? "当前宿主写入图纸加密失败。" : bridgeMessage);
                }

                var directBuilder = new StringBuilder();
                directBuilder.AppendLine("图纸加密已直接写入当前图纸。");
                directBuilder.AppendLine("当前图纸: " + _environment.CurrentDrawingPath);
                directBuilder.AppendLine("最大打开次数: " + normalized.MaxOpenCount);
                directBuilder.AppendLine("有效天数: " + normalized.ValidDays);
                directBuilder.AppendLine("超限策略: 锁定并拦截高风险命令，不清空图纸");
                // If the bridge message is null, AppendLine writes just a line break.
                directBuilder.AppendLine(bridgeMessage);
                return directBuilder.ToString();
            }

            Directory.CreateDirectory(normalized.OutputDirectory);
            var exportMessage = ExportDrawingEncryptLisp(normalized);
            // The .lsp path is rebuilt with the same naming used inside ExportDrawingEncryptLisp.
            // Both must keep using BuildDrawingEncryptBaseName, or the load command will point to
            // a file that was never written.
            var lspPath = Path.Combine(normalized.OutputDirectory, BuildDrawingEncryptBaseName() + ".lsp");
            // Backslashes become forward slashes and quotes are escaped before embedding. For
            // C:\Out\Plan_EmbedLock.lsp this sends (progn (load "C:/Out/Plan_EmbedLock.lsp")
            // (c:EmbedLock)), and the trailing newline submits it at the command line.
            var command = "(progn (load \"" + EscapeLispString(ToLispPath(lspPath)) + "\") (c:EmbedLock))" + "\n";
            // The host runs the command on its own schedule, so the returned text only reports
            // what was sent. Saving the DWG afterwards is left to the user, as the message says.
            _environment.CommandExecutor.Execute(command);

            var builder = new StringBuilder();
            builder.Append(exportMessage);
            builder.AppendLine();
            builder.AppendLine("已向当前 CAD 发送执行命令:");
            builder.AppendLine(command.Trim());
            builder.AppendLine("命令执行完成后请保存 DWG。");
            return builder.ToString();
        }

        public string ExportDrawingEncryptLispToCurrentDrawingDirectory(SmartSecurityDrawingEncryptOptions options)
        {
            var normalized = Normalize(options);
            // The normalized options are the caller's instance when one was supplied, so this
            // directory override remains on that object after the call.
            normalized.OutputDirectory = GetPreferredDrawingExportDirectory();
            return ExportDrawingEncryptLisp(normalized);
        }

        /// <summary>
        /// Leaves the source DWG untouched and produces a locked copy. With a bridge the copy is
        /// written directly; without one, a folder holds a plain copy plus the script, README,
        /// command list and apply script.
        /// </summary>
        public string ExportEncryptedDrawingPackage(SmartSecurityDrawingEncryptOptions options)
        {
            // Unlike the apply path, the file must also exist on disk, because it is copied or
            // handed to the bridge as a source file.
            if (string.IsNullOrWhiteSpace(_environment.CurrentDrawingPath) || !File.Exists(_environment.CurrentDrawingPath))
            {
                throw new InvalidOperationException("请先保存当前图纸，再执行加密并导出。");
            }

            var normalized = Normalize(options);
            Directory.CreateDirectory(normalized.OutputDirectory);

            var sourcePath = _environment.CurrentDrawingPath.Trim();
            // Strips both the directory and the extension, so D:\p\Plan.dwg yields "Plan".
            var sourceName = Path.GetFileNameWithoutExtension(Path.GetFileName(sourcePath));
            // The timestamp has one-second resolution and makes the output names unique across
            // separate runs.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // This bridge-path name sits directly in the output directory, for example
            // Plan_LOCKED_<yyyyMMdd_HHmmss>.dwg.
            var exportedDrawingPath = Path.Combine(normalized.OutputDirectory, sourceName + "_LOCKED_" + timestamp + ".dwg");
            if (_drawingLockBridge != null)
            {
                var grant = SmartSecurityDrawingLockRuntime.CreateInitialGrant(
                    Bribevo.Core.Licensing.LicenseMachineCodeService.BuildMachineCode(),
                    normalized);
                string message;
                if (!_drawingLockBridge.TryExportLockedDrawingCopy(sourcePath, exportedDrawingPath, grant, out message))
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "导出加密图纸失败。" : message);
                }

                var apiBuilder = new StringBuilder();
                apiBuilder.AppendLine("加密图纸已导出，源图纸未修改。");
                apiBuilder.AppendLine("源图纸: " + sourcePath);
                apiBuilder.AppendLine("导出图纸: " + exportedDrawingPath);
                apiBuilder.AppendLine("最大打开次数: " + normalized.MaxOpenCount);
                apiBuilder.AppendLine("有效天数: " + normalized.ValidDays);
                apiBuilder.AppendLine("超限策略: 锁定并拦截高风险命令，不清空图纸");
                apiBuilder.AppendLine(message);
                return apiBuilder.ToString();
            }

            // In the fallback, the timestamp moves to the package folder name, and the files
            // inside it carry fixed names.
            var packageDirectory = Path.Combine(
                normalized.OutputDirectory,
                sourceName + "_EncryptPackage_" + timestamp);
            Directory.CreateDirectory(packageDirectory);

            // The earlier bridge-style path is discarded. The copy inside the package is simply
            // Plan_LOCKED.dwg.
            exportedDrawingPath = Path.Combine(packageDirectory, sourceName + "_LOCKED.dwg");
            // The copy is taken from the file on disk, so edits in the open drawing that have not
            // been saved are not included. An existing copy is overwritten.
            File.Copy(sourcePath, exportedDrawingPath, true);

            // Package files are named from the source file name rather than the drawing display
            // name used by BuildDrawingEncryptBaseName.
            var baseName = sourceName + "_EmbedLock";
            var lspPath = Path.Combine(packageDirectory, baseName + ".lsp");
            var readmePath = Path.Combine(packageDirectory, baseName + "_README.txt");
            var commandsPath = Path.Combine(packageDirectory, baseName + "_Commands.txt");
            var scriptPath = Path.Combine(packageDirectory, baseName + "_Apply.scr");

            File.WriteAllText(lspPath, BuildDrawingEncryptLisp(normalized), Encoding.Default);
            File.WriteAllText(readmePath, BuildEncryptedDrawingPackageReadme(normalized, exportedDrawingPath, lspPath, scriptPath), Encoding.UTF8);
            File.WriteAllText(commandsPath, string.Join(Environment.NewLine, ForbiddenCommands), Encoding.UTF8);
            // The .scr only loads the script, runs EmbedLock and saves. It has to be run from
            // inside the copied drawing for the record to land in that copy.
            File.WriteAllText(scriptPath, BuildDrawingEncryptApplyScript(lspPath), Encoding.ASCII);

            var builder = new StringBuilder();
            builder.AppendLine("加密导出包已生成，源图纸未修改。");
            builder.AppendLine("源图纸: " + sourcePath);
            builder.AppendLine("导出图纸副本: " + exportedDrawingPath);
            builder.AppendLine("锁图脚本: " + lspPath);
            builder.AppendLine("执行脚本: " + scriptPath);
            builder.AppendLine("说明文件: " + readmePath);
            builder.AppendLine("拦截命令清单: " + commandsPath);
            builder.AppendLine();
            builder.AppendLine("使用方式:");
            builder.AppendLine("1. 打开导出的 DWG 副本");
            builder.AppendLine("2. APPLOAD 同目录 LSP，或运行 Apply.scr");
            builder.AppendLine("3. 执行 EmbedLock 后保存，该副本即作为加密分发图纸");
            builder.AppendLine();
            builder.AppendLine("当前加密参数:");
            builder.AppendLine("- ValidDays = " + normalized.ValidDays);
            builder.AppendLine("- MaxOpenCount = " + normalized.MaxOpenCount);
            // LockOnExpire is printed as fixed text and does not come from the options.
            builder.AppendLine("- LockOnExpire = T");
            builder.AppendLine("- XorKey = " + normalized.XorKey);
            return builder.ToString();
        }

        public string BuildDrawingEncryptPreview(SmartSecurityDrawingEncryptOptions options)
        {
            return BuildDrawingEncryptLisp(Normalize(options));
        }

        public string BuildDrawingEncryptStatusSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine("智慧安全 - 图纸加密状态");
            builder.AppendLine("宿主: " + _environment.Platform);
            builder.AppendLine("图纸名称: " + SafeValue(_environment.CurrentDrawingName, "(未命名)"));
            // The placeholder says exports fall back to the desktop, which matches
            // GetPreferredDrawingExportDirectory returning the default directory when no path is
            // set.
            builder.AppendLine("图纸路径: " + SafeValue(_environment.CurrentDrawingPath, "(未保存，导出将回退到桌面目录)"));
            builder.AppendLine("优先导出目录: " + GetPreferredDrawingExportDirectory());
            builder.AppendLine("默认导出目录: " + GetDefaultExportDirectory());
            builder.AppendLine();
            builder.AppendLine("脚本内置命令:");
            builder.AppendLine("- EmbedLock: 将锁图授权记录写入当前图纸");
            builder.AppendLine("- EmbedLockStatus: 查看当前锁图记录摘要");
            builder.AppendLine("- EmbedLockResetReactors: 重装命令拦截反应器");
            builder.AppendLine();
            builder.AppendLine("当前导出模板包含的拦截命令:");
            // This is the same array that is embedded into the script and written to the command
            // list, so the three stay consistent automatically.
            foreach (var command in ForbiddenCommands)
            {
                builder.AppendLine("- " + command);
            }

            builder.AppendLine();
            builder.AppendLine("当前说明:");
            builder.AppendLine("- 若图纸已保存，建议直接导出到图纸所在目录");
            builder.AppendLine("- 若图纸未保存，自动回退到桌面 " + "BRIBEVO_Security");
            builder.AppendLine("- 可一键加载并执行 EmbedLock 写入当前图纸");
            builder.AppendLine("- AutoLISP 启动校验仍需 CAD 受信任加载策略配合");
            return builder.ToString();
        }

        public string GetCommercialMachineCode()
        {
            return _licenseValidationService.GetMachineCode();
        }

        public string GetCommercialStatusSummary()
        {
            return _licenseValidationService.GetStatusSummary();
        }

        public string BuildCommercialActivationRequest()
        {
            var builder = new StringBuilder();
            builder.AppendLine("示例软件 - 商用加密 - 机器码申请");
            // The request records local time, the host and the drawing alongside the machine code,
            // so whoever receives the file can see where the code was taken.
            builder.AppendLine("申请时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("宿主: " + _environment.Platform);
            builder.AppendLine("图纸: " + SafeValue(_environment.CurrentDrawingName, "(未命名)"));
            builder.AppendLine("图纸路径: " + SafeValue(_environment.CurrentDrawingPath, "(未保存)"));
            builder.AppendLine("机器码: " + GetCommercialMachineCode());
            builder.AppendLine();
            builder.AppendLine("说明:");
            builder.AppendLine("1. 将机器码发送给管理员。");
            builder.AppendLine("2. 管理员用注册机签发激活码。");
            builder.AppendLine("3. 回到插件“商用加密”面板导入或粘贴激活码完成激活。");
            builder.AppendLine();
            builder.AppendLine("当前授权状态:");
            builder.AppendLine(GetCommercialStatusSummary());
            return builder.ToString();
        }

        public string ExportCommercialActivationRequest()
        {
            // The file goes next to the saved drawing, or to the desktop folder when there is
            // none. Its name carries a per-second timestamp, so earlier requests are not
            // overwritten.
            var exportDirectory = GetPreferredDrawingExportDirectory();
            Directory.CreateDirectory(exportDirectory);
            var baseName = BuildExportBaseName();
            var filePath = Path.Combine(exportDirectory, baseName + "_CommercialActivationRequest.txt");
            File.WriteAllText(filePath, BuildCommercialActivationRequest(), Encoding.UTF8);
            return filePath;
        }

        public string GetCommercialPublicKeyPath()
        {
            return Bribevo.Core.Licensing.LicenseRuntimeConfig.GetPublicKeyFilePath();
        }

        public bool ActivateCommercialLicense(string licenseCode, out string message)
        {
            // The public key XML is reloaded on every activation and passed to the service
            // together with the code. Success and the message come entirely from the service.
            var publicKeyXml = Bribevo.Core.Licensing.LicenseRuntimeConfig.TryLoadPublicKeyXml();
            return _licenseValidationService.ActivateLicense(licenseCode, publicKeyXml, out message);
        }

        public bool ActivateCommercialLicenseFromFile(string filePath, out string message)
        {
            message = string.Empty;
            // A null, blank or nonexistent path returns false with a message and does not reach
            // the license service.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                message = "未找到激活码文件。";
                return false;
            }

            // Trimming removes surrounding whitespace and line breaks, so a code file ending in a
            // newline validates the same as a pasted code.
            var licenseCode = File.ReadAllText(filePath, Encoding.UTF8).Trim();
            return ActivateCommercialLicense(licenseCode, out message);
        }

        public void ClearCommercialLicense()
        {
            _licenseValidationService.ClearLocalLicense();
        }

        public string BuildCommercialFeatureCatalog()
        {
            var builder = new StringBuilder();
            builder.AppendLine("鍟嗙敤鍔犲瘑 - 妯″潡鏉冮檺鐩\uE1BC綍");
            builder.AppendLine("FeatureFlags:");
            // Lists each individual module flag followed by the combined All flag, each described
            // by the runtime config, and ends with the live license status.
            foreach (var flag in new[]
                     {
                         Bribevo.Core.Licensing.LicenseFeatureFlags.DrawingCore,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartLayer,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartCloud,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartPrint,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartReview,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartWindow,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartStair,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.SmartIndustry,
                         Bribevo.Core.Licensing.LicenseFeatureFlags.All
                     })
            {
                builder.AppendLine("- " + flag + " = " + Bribevo.Core.Licensing.LicenseRuntimeConfig.DescribeFeatureFlags(flag));
            }

            builder.AppendLine();
            builder.AppendLine("CurrentStatus:");
            builder.AppendLine(GetCommercialStatusSummary());
            return builder.ToString();
        }

        public bool TryValidateProtectionFeature(Bribevo.Core.Licensing.LicenseFeatureFlags feature, out string message)
        {
            Bribevo.Core.Licensing.LicenseValidationResult validation;
            // The result comes from the stored license rather than from any code in memory, so it
            // reflects the last activation or clear.
            if (_licenseValidationService.TryValidateStoredLicense(feature, true, out validation))
            {
                message = "OK | " + Bribevo.Core.Licensing.LicenseRuntimeConfig.DescribeFeatureFlags(feature);
                return true;
            }

            // Falls back to "Unknown" when the service reports failure without producing a result
            // object.
            message = validation == null ? "Unknown" : validation.Message;
            return false;
        }

        public string BuildProtectionDashboard()
        {
            var builder = new StringBuilder();
            builder.AppendLine("智慧安全 - 图纸保护");
            builder.AppendLine("宿主: " + _environment.Platform);
            builder.AppendLine("图纸: " + SafeValue(_environment.CurrentDrawingName, "(未命名)"));
            builder.AppendLine("路径: " + SafeValue(_environment.CurrentDrawingPath, "(未保存)"));
            builder.AppendLine("保护导出目录: " + GetPreferredDrawingExportDirectory());
            builder.AppendLine("机器码: " + GetCommercialMachineCode());
            builder.AppendLine();
            builder.AppendLine("图纸保护执行链路:");
            builder.AppendLine("- 保护内核: EmbedLock / XRECORD 三重备份");
            builder.AppendLine("- 当前图纸可直接写入保护记录");
            builder.AppendLine("- 可导出保护脚本到图纸目录或自定义目录");
            builder.AppendLine("- 可导出保护副本，源图纸不改动");
            builder.AppendLine();
            builder.AppendLine("授权总状态:");
            builder.AppendLine(GetCommercialStatusSummary());
            builder.AppendLine();
            builder.AppendLine("模块保护校验:");
            // Eight modules are checked in a fixed order. Each produces one [PASS] or [BLOCK] line
            // with the validation message, so one dashboard makes eight stored-license
            // validations.
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.DrawingCore, "基础绘图");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartLayer, "智慧图层");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartCloud, "智慧云线");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartPrint, "智慧打印");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartReview, "智慧总图");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartWindow, "智慧门窗");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartStair, "智慧楼梯");
            AppendProtectionCheck(builder, Bribevo.Core.Licensing.LicenseFeatureFlags.SmartIndustry, "智慧工业");
            builder.AppendLine();
            builder.AppendLine("当前阶段说明:");
            builder.AppendLine("- 本面板已接入真实授权校验");
            builder.AppendLine("- 可直接用于判断模块是否具备使用权限");
            builder.AppendLine("- 模块入口可通过 EnsureFeatureAccess/TryGetFeatureAccess 复用这些校验点");
            builder.AppendLine("- 图纸保护执行动作复用锁图内核，优先保证当前三宿主稳定性");
            return builder.ToString();
        }

        public string GetDefaultExportDirectoryPath()
        {
            return GetDefaultExportDirectory();
        }

        public string ExportProtectionDashboard()
        {
            // Uses the same directory and timestamped naming as the activation request export and
            // returns the written path.
            var exportDirectory = GetPreferredDrawingExportDirectory();
            Directory.CreateDirectory(exportDirectory);
            var baseName = BuildExportBaseName();
            var filePath = Path.Combine(exportDirectory, baseName + "_ProtectionDashboard.txt");
            File.WriteAllText(filePath, BuildProtectionDashboard(), Encoding.UTF8);
            return filePath;
        }

        /// <summary>
        /// Performs plain substring replacements in sequence, and a null summary becomes an empty
        /// string. For example, "加密导出包已生成" becomes "保护导出包已生成" and "当前加密参数:" becomes "当前保护参数:".
        /// </summary>
        private string RewriteProtectionSummary(string summary)
        {
            return (summary ?? string.Empty)
                .Replace("图纸加密", "图纸保护")
                .Replace("加密并导出图纸", "保护并导出图纸")
                .Replace("加密导出包", "保护导出包")
                .Replace("加密图纸", "保护图纸")
                .Replace("加密参数", "保护参数")
                .Replace("加密脚本", "保护脚本");
        }

        /// <summary>
        /// Prefers the saved drawing's folder. A path whose directory part is empty, such as a bare
        /// "Plan.dwg", falls through to the desktop default, as does an unsaved drawing.
        /// </summary>
        public string GetPreferredDrawingExportDirectory()
        {
            var drawingPath = _environment.CurrentDrawingPath;
            if (!string.IsNullOrWhiteSpace(drawingPath))
            {
                var directory = Path.GetDirectoryName(drawingPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    return directory;
                }
            }

            return GetDefaultExportDirectory();
        }

        private string BuildDrawingEncryptReadme(SmartSecurityDrawingEncryptOptions options, string lspPath)
        {
            var builder = new StringBuilder();
            builder.AppendLine("示例软件 - 智慧安全 - 图纸加密脚本导出说明");
            builder.AppendLine("导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("当前图纸: " + SafeValue(_environment.CurrentDrawingName, "(未命名)"));
            builder.AppendLine("宿主平台: " + _environment.Platform);
            builder.AppendLine("脚本路径: " + lspPath);
            builder.AppendLine();
            builder.AppendLine("参数:");
            // The values shown are the normalized ones passed in, so they match what
            // BuildDrawingEncryptLisp embeds in the script written alongside this README.
            builder.AppendLine("- ValidDays = " + options.ValidDays);
            builder.AppendLine("- MaxOpenCount = " + options.MaxOpenCount);
            builder.AppendLine("- LockOnExpire = T");
            builder.AppendLine("- XorKey = " + options.XorKey);
            builder.AppendLine();
            builder.AppendLine("模板功能:");
            builder.AppendLine("1. 首次打开自动写入三重 XRECORD 授权记录");
            builder.AppendLine("2. 以后每次打开先校验机器、天数、时间回拨、打开次数");
            builder.AppendLine("3. 超限或违规时锁定图纸并拦截高风险命令；不会自动清空、保存或关闭图纸");
            builder.AppendLine("4. 自动挂载命令反应器，拦截 COPY/PLOT/SAVEAS/WBLOCK 等命令");
            builder.AppendLine();
            builder.AppendLine("使用建议:");
            builder.AppendLine("1. 在 CAD 中 APPLOAD 载入该 LSP");
            builder.AppendLine("2. 执行 EmbedLock，将锁图逻辑写入当前图纸");
            builder.AppendLine("3. 保存 DWG 后再对外分发");
            builder.AppendLine("4. 若需查看状态，可执行 EmbedLockStatus");
            builder.AppendLine();
            builder.AppendLine("注意:");
            builder.AppendLine("- 可在插件面板中一键加载并执行 EmbedLock，执行后请保存 DWG");
            builder.AppendLine("- AutoLISP 启动校验仍依赖 CAD 受信任加载策略，分发前请同步部署 LSP 或企业启动加载策略");
            return builder.ToString();
        }

        private string BuildEncryptedDrawingPackageReadme(SmartSecurityDrawingEncryptOptions options, string exportedDrawingPath, string lspPath, string scriptPath)
        {
            var builder = new StringBuilder();
            builder.AppendLine("示例软件 - 智慧安全 - 加密并导出图纸");
            builder.AppendLine("导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("宿主平台: " + _environment.Platform);
            builder.AppendLine("源图纸: " + SafeValue(_environment.CurrentDrawingPath, "(未保存)"));
            builder.AppendLine("导出图纸副本: " + exportedDrawingPath);
            builder.AppendLine("锁图 LSP: " + lspPath);
            builder.AppendLine("执行脚本: " + scriptPath);
            builder.AppendLine();
            builder.AppendLine("说明:");
            builder.AppendLine("1. 本次操作不会修改当前打开的源图纸。");
            builder.AppendLine("2. 已在导出目录生成一份 DWG 副本和配套锁图脚本。");
            builder.AppendLine("3. 打开该副本后，加载同目录 LSP 并执行 EmbedLock，再保存副本即可对外分发。");
            builder.AppendLine();
            builder.AppendLine("参数:");
            builder.AppendLine("- ValidDays = " + options.ValidDays);
            builder.AppendLine("- MaxOpenCount = " + options.MaxOpenCount);
            builder.AppendLine("- LockOnExpire = T");
            builder.AppendLine("- XorKey = " + options.XorKey);
            builder.AppendLine();
            builder.AppendLine("建议:");
            builder.AppendLine("- 分发前先在副本上执行一次 EmbedLock 并保存。");
            builder.AppendLine("- 若目标环境启用了 AutoLISP 信任限制，请同步部署信任目录策略。");
            return builder.ToString();
        }

        /// <summary>
        /// Generates the AutoLISP source. Numeric limits and the XOR key are interpolated as bare
        /// literals, and the string values are escaped. The script keeps its record in a named
        /// dictionary with three XRECORD copies and validates it at drawing start.
        /// </summary>
        private string BuildDrawingEncryptLisp(SmartSecurityDrawingEncryptOptions options)
        {
            // This seed is appended as the final field of the script's host machine code, so
            // scripts built with a different seed compute a different machine string on the same
            // computer.
            var seedLiteral = EscapeLispString("LOCK_SEED_PLACEHOLDER");
            // The exporting computer's code, computed on the .NET side, is embedded as a quoted
            // string after escaping.
            var fallbackMachineCode = EscapeLispString(Bribevo.Core.Licensing.LicenseMachineCodeService.BuildMachineCode());
            var builder = new StringBuilder();
            builder.AppendLine(";;; 示例软件 - 智慧安全 - 图纸加密模板");
            builder.AppendLine(";;; 导出时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine(";;; 说明: 本模板用于在 DWG 内建立轻量离线锁图逻辑。");
            builder.AppendLine();
            builder.AppendLine("(vl-load-com)");
            // These are safe to emit unquoted because Normalize guarantees positive integers for
            // the limits and integer-parsable text for the key.
            builder.AppendLine("(setq *bribevo-lock-valid-days* " + options.ValidDays + ")");
            builder.AppendLine("(setq *bribevo-lock-max-open-count* " + options.MaxOpenCount + ")");
            // The auto-destroy flag is always written as nil. It is only carried into the stored
            // payload as "0".
            builder.AppendLine("(setq *bribevo-lock-auto-destroy* nil)");
            builder.AppendLine("(setq *bribevo-lock-xor-key* " + options.XorKey + ")");
            builder.AppendLine("(setq *bribevo-lock-seed* \"" + seedLiteral + "\")");
            builder.AppendLine("(setq *bribevo-lock-export-machine-seed* \"" + fallbackMachineCode + "\")");
            builder.AppendLine("(setq *bribevo-lock-reactor* nil)");
            builder.AppendLine("(setq *bribevo-lock-forbidden-commands* " + BuildForbiddenCommandsLiteral() + ")");
            builder.AppendLine();
            // Skips nil or empty messages, so callers can pass an empty text without an empty
            // alert box appearing.
            builder.AppendLine("(defun bribevo:_safe-alert (msg)");
            builder.AppendLine("  (if (and msg (/= msg \"\")) (alert msg))");
            builder.AppendLine("  (princ))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_trim (value)");
            // vl-princ-to-string turns non-string values, such as a numeric drive serial, into
            // text before trimming spaces, tabs and line breaks. nil becomes "".
            builder.AppendLine("  (if value (vl-string-trim \" \\t\\r\\n\" (vl-princ-to-string value)) \"\"))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_upper (value)");
            builder.AppendLine("  (strcase (bribevo:_trim value)))");
            builder.AppendLine();
            // Uppercases the part and substitutes the fallback tag when it is blank. It also
            // replaces the "|#|" separator inside the value with "_" before the parts are joined.
            builder.AppendLine("(defun bribevo:_normalize-machine-part (value fallback / text)");
            builder.AppendLine("  (setq text (bribevo:_upper value))");
            builder.AppendLine("  (if (= text \"\")");
            builder.AppendLine("    (setq text fallback))");
            builder.AppendLine("  (vl-string-subst \"_\" \"|#|\" text))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_reg-read (path name / value)");
            // vl-catch-all-apply turns a missing key or an access error into "" instead of
            // aborting the script.
            builder.AppendLine("  (setq value (vl-catch-all-apply 'vl-registry-read (list path name)))");
            builder.AppendLine("  (if (vl-catch-all-error-p value) \"\" (bribevo:_trim value)))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_volume-serial (/ fso drive serial)");
            builder.AppendLine("  (setq serial \"\")");
            builder.AppendLine("  (setq fso (vl-catch-all-apply 'vlax-create-object (list \"Scripting.FileSystemObject\")))");
            builder.AppendLine("  (if (not (vl-catch-all-error-p fso))");
            builder.AppendLine("    (progn");
            // Queries the drive named by the SystemDrive environment variable, defaulting to "C:".
            // Any COM failure leaves the serial empty, which later becomes NO_VOL.
            builder.AppendLine("      (setq drive (vl-catch-all-apply 'vlax-invoke-method (list fso 'GetDrive (or (getenv \"SystemDrive\") \"C:\"))))");
            builder.AppendLine("      (if (not (vl-catch-all-error-p drive))");
            builder.AppendLine("        (setq serial (bribevo:_trim (vlax-get-property drive 'SerialNumber)))))");
            builder.AppendLine("  serial)");
            builder.AppendLine();
            // Joins five host parts and the seed with "|#|". On a machine with no readable GUID or
            // CPU name, the string begins "NO_GUID|#|NO_CPU|#|".
            builder.AppendLine("(defun bribevo:_host-machine-code (/ guid cpu vol computer domain)");
            // The C# escapes leave a doubled backslash in the Lisp string literal, which AutoLISP
            // reads as a single registry path separator.
            builder.AppendLine("  (setq guid (bribevo:_normalize-machine-part (bribevo:_reg-read \"HKEY_LOCAL_MACHINE\\\\SOFTWARE\\\\Microsoft\\\\Cryptography\" \"MachineGuid\") \"NO_GUID\"))");
            builder.AppendLine("  (setq cpu (bribevo:_normalize-machine-part (bribevo:_reg-read \"HKEY_LOCAL_MACHINE\\\\HARDWARE\\\\DESCRIPTION\\\\System\\\\CentralProcessor\\\\0\" \"ProcessorNameString\") \"NO_CPU\"))");
            builder.AppendLine("  (setq vol (bribevo:_normalize-machine-part (bribevo:_volume-serial) \"NO_VOL\"))");
            builder.AppendLine("  (setq computer (bribevo:_normalize-machine-part (getenv \"COMPUTERNAME\") \"NO_PC\"))");
            builder.AppendLine("  (setq domain (bribevo:_normalize-machine-part (getenv \"USERDOMAIN\") \"NO_DOMAIN\"))");
            builder.AppendLine("  (strcat guid \"|#|\" cpu \"|#|\" vol \"|#|\" computer \"|#|\" domain \"|#|\" *bribevo-lock-seed*))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_xor-char (code key)");
            // boole 6 is bitwise XOR. With key 73, 'A' (65) becomes 8, and XORing 8 with 73
            // restores 65, so the same function both encodes and decodes.
            builder.AppendLine("  (boole 6 code key))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_xor-string (text key / chars result)");
            builder.AppendLine("  (setq chars (vl-string->list (if text text \"\")))");
            builder.AppendLine("  (setq result (mapcar '(lambda (c) (bribevo:_xor-char c key)) chars))");
            builder.AppendLine("  (vl-list->string result))");
            builder.AppendLine();
            // Sums character codes and returns the sum as decimal text, so "AB" gives 65+66 =
            // "131".
            builder.AppendLine("(defun bribevo:_checksum (text / total)");
            builder.AppendLine("  (setq total 0)");
            builder.AppendLine("  (foreach item (vl-string->list (if text text \"\"))");
            builder.AppendLine("    (setq total (+ total item)))");
            builder.AppendLine("  (itoa total))");
            builder.AppendLine();
            // vl-string-search returns a 0-based position while substr is 1-based. Splitting
            // "a|b|" on "|" yields ("a" "b" ""), and nil input yields ("").
            builder.AppendLine("(defun bribevo:_split (text sep / pos parts)");
            builder.AppendLine("  (setq parts '())");
            builder.AppendLine("  (if (null text)");
            builder.AppendLine("    (setq text \"\"))");
            builder.AppendLine("  (while (setq pos (vl-string-search sep text))");
            builder.AppendLine("    (setq parts (append parts (list (substr text 1 pos))))");
            builder.AppendLine("    (setq text (substr text (+ pos 1 (strlen sep)))))");
            builder.AppendLine("  (append parts (list text)))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_encrypt-payload (raw)");
            // Produces "checksum|xored". The XORed part can itself contain "|" characters, which
            // is why decoding locates the data only from the first separator.
            builder.AppendLine("  (strcat (bribevo:_checksum raw) \"|\" (bribevo:_xor-string raw *bribevo-lock-xor-key*)))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_decrypt-payload (encoded / parts raw)");
            builder.AppendLine("  (setq parts (bribevo:_split encoded \"|\"))");
            builder.AppendLine("  (if (< (length parts) 2)");
            builder.AppendLine("    \"\"");
            builder.AppendLine("    (progn");
            // Skips the checksum digits plus the separator. With checksum "131", decoding starts
            // at position 5 and takes the rest of the string.
            builder.AppendLine("      (setq raw (bribevo:_xor-string (substr encoded (+ 2 (strlen (car parts)))) *bribevo-lock-xor-key*))");
            // Returns "" when the recomputed checksum differs. An empty or missing record also
            // decodes to "", because splitting "" gives only one part.
            builder.AppendLine("      (if (= (car parts) (bribevo:_checksum raw)) raw \"\"))))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_dict-name () \"BRIBEVO_EMBED_LOCK\")");
            builder.AppendLine("(defun bribevo:_xrecord-names () '(\"AUTH_MAIN\" \"AUTH_BAK_A\" \"AUTH_BAK_B\"))");
            builder.AppendLine();
            // Returns the entity name of the lock dictionary under the named object dictionary,
            // creating an empty one on the first call.
            builder.AppendLine("(defun bribevo:_ensure-dict (/ nod existing)");
            builder.AppendLine("  (setq nod (namedobjdict))");
            builder.AppendLine("  (setq existing (dictsearch nod (bribevo:_dict-name)))");
            builder.AppendLine("  (if existing");
            builder.AppendLine("    (cdr (assoc -1 existing))");
            builder.AppendLine("    (dictadd nod (bribevo:_dict-name) (entmakex '((0 . \"DICTIONARY\") (100 . \"AcDbDictionary\"))))))");
            builder.AppendLine();
            // Stores the value under group code 1. An existing record is modified in place and
            // refreshed with entupd; otherwise a new XRECORD is created and added under the name.
            builder.AppendLine("(defun bribevo:_upsert-xrecord (dict name value / rec recid data)");
            builder.AppendLine("  (setq rec (dictsearch dict name))");
            builder.AppendLine("  (if rec");
            builder.AppendLine("    (progn");
            builder.AppendLine("      (setq recid (cdr (assoc -1 rec)))");
            builder.AppendLine("      (setq data (entget recid))");
            builder.AppendLine("      (if (assoc 1 data)");
            builder.AppendLine("        (entmod (subst (cons 1 value) (assoc 1 data) data))");
            builder.AppendLine("        (entmod (append data (list (cons 1 value)))))");
            builder.AppendLine("      (entupd recid))");
            builder.AppendLine("    (dictadd dict name (entmakex (list '(0 . \"XRECORD\") '(100 . \"AcDbXrecord\") (cons 1 value))))))");
            builder.AppendLine();
            // Returns "" when the record is missing, and the group-1 value otherwise.
            builder.AppendLine("(defun bribevo:_read-xrecord (dict name / rec recid data)");
            builder.AppendLine("  (setq rec (dictsearch dict name))");
            builder.AppendLine("  (if rec");
            builder.AppendLine("    (progn");
            builder.AppendLine("      (setq recid (cdr (assoc -1 rec)))");
            builder.AppendLine("      (setq data (entget recid))");
            builder.AppendLine("      (cdr (assoc 1 data)))");
            builder.AppendLine("    \"\"))");
            builder.AppendLine();
            // Writes the identical encoded string into all three records, so any single intact
            // copy is enough for loading.
            builder.AppendLine("(defun bribevo:_save-auth (payload / dict encoded)");
            builder.AppendLine("  (setq dict (bribevo:_ensure-dict))");
            builder.AppendLine("  (setq encoded (bribevo:_encrypt-payload payload))");
            builder.AppendLine("  (foreach name (bribevo:_xrecord-names)");
            builder.AppendLine("    (bribevo:_upsert-xrecord dict name encoded))");
            builder.AppendLine("  payload)");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_load-auth (/ dict found decoded)");
            builder.AppendLine("  (setq dict (bribevo:_ensure-dict))");
            builder.AppendLine("  (setq found \"\")");
            // Takes the first record, in the order main, A, B, whose checksum verifies. A damaged
            // main record therefore falls back to a backup.
            builder.AppendLine("  (foreach name (bribevo:_xrecord-names)");
            builder.AppendLine("    (if (= found \"\")");
            builder.AppendLine("      (progn");
            builder.AppendLine("        (setq decoded (bribevo:_decrypt-payload (bribevo:_read-xrecord dict name)))");
            builder.AppendLine("        (if (/= decoded \"\")");
            builder.AppendLine("          (setq found decoded)))))");
            builder.AppendLine("  found)");
            builder.AppendLine();
            // Joins nine fields with "|" in a fixed order. DATE values use eight decimals and
            // CDATE values use six, and the flag is stored as "1" or "0".
            builder.AppendLine("(defun bribevo:_build-payload (machine openCount firstDate lastDate firstCDate lastCDate maxCount validDays autoDestroy)");
            builder.AppendLine("  (strcat");
            builder.AppendLine("    machine \"|\"");
            builder.AppendLine("    (itoa openCount) \"|\"");
            builder.AppendLine("    (rtos firstDate 2 8) \"|\"");
            builder.AppendLine("    (rtos lastDate 2 8) \"|\"");
            builder.AppendLine("    (rtos firstCDate 2 6) \"|\"");
            builder.AppendLine("    (rtos lastCDate 2 6) \"|\"");
            builder.AppendLine("    (itoa maxCount) \"|\"");
            builder.AppendLine("    (itoa validDays) \"|\"");
            builder.AppendLine("    (if autoDestroy \"1\" \"0\")))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_payload-parts (payload)");
            builder.AppendLine("  (bribevo:_split payload \"|\"))");
            builder.AppendLine();
            // Locking only installs the command reactor. The drawing is not cleared, saved or
            // closed.
            builder.AppendLine("(defun bribevo:_lock-drawing ()");
            builder.AppendLine("  (bribevo:_install-reactor)");
            builder.AppendLine("  nil)");
            builder.AppendLine();
            // Alerts, locks and returns nil, so S::STARTUP does not treat the open as validated.
            builder.AppendLine("(defun bribevo:_violation (message)");
            builder.AppendLine("  (bribevo:_safe-alert message)");
            builder.AppendLine("  (bribevo:_lock-drawing)");
            builder.AppendLine("  nil)");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_blocked-command-p (cmd)");
            // Uppercases the name before member, because the forbidden list holds uppercase
            // strings only.
            builder.AppendLine("  (member (bribevo:_upper cmd) *bribevo-lock-forbidden-commands*))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_cancel-command ()");
            // Sends two Ctrl+C characters (octal 003) through vl-cmdf in an attempt to cancel the
            // starting command.
            builder.AppendLine("  (vl-cmdf \"\\003\\003\"))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_command-will-start (reactor params / cmd)");
            // The reactor passes a parameter list whose first element is the command name.
            builder.AppendLine("  (setq cmd (car params))");
            builder.AppendLine("  (if (bribevo:_blocked-command-p cmd)");
            builder.AppendLine("    (progn");
            builder.AppendLine("      (bribevo:_safe-alert (strcat \"已禁止命令: \" (bribevo:_upper cmd)))");
            builder.AppendLine("      (bribevo:_cancel-command))))");
            builder.AppendLine();
            // Removing the previous reactor first means reinstalling never stacks duplicate
            // reactors that would alert twice.
            builder.AppendLine("(defun bribevo:_clear-reactor ()");
            builder.AppendLine("  (if *bribevo-lock-reactor*");
            builder.AppendLine("    (progn");
            builder.AppendLine("      (vlr-remove *bribevo-lock-reactor*)");
            builder.AppendLine("      (setq *bribevo-lock-reactor* nil))))");
            builder.AppendLine();
            builder.AppendLine("(defun bribevo:_install-reactor ()");
            builder.AppendLine("  (bribevo:_clear-reactor)");
            builder.AppendLine("  (setq *bribevo-lock-reactor*");
            builder.AppendLine("    (vlr-command-reactor");
            builder.AppendLine("      nil");
            // Only the commandWillStart event is hooked, and the reactor carries no data.
            builder.AppendLine("      '((:vlr-commandWillStart . bribevo:_command-will-start)))))");
            builder.AppendLine();
            // Reports a fixed message when no record verifies, and otherwise labels selected
            // payload fields.
            builder.AppendLine("(defun bribevo:_status-text (/ payload parts)");
            builder.AppendLine("  (setq payload (bribevo:_load-auth))");
            builder.AppendLine("  (if (= payload \"\")");
            builder.AppendLine("    \"尚未写入锁图记录\"");
            builder.AppendLine("    (progn");
            builder.AppendLine("      (setq parts (bribevo:_payload-parts payload))");
            builder.AppendLine("      (strcat");
            builder.AppendLine("        \"Machine=\" (nth 0 parts) \"\\n\"");
            builder.AppendLine("        \"OpenCount=\" (nth 1 parts) \"\\n\"");
            builder.AppendLine("        \"FirstDate=\" (nth 2 parts) \"\\n\"");
            builder.AppendLine("        \"LastDate=\" (nth 3 parts) \"\\n\"");
            builder.AppendLine("        \"MaxOpenCount=\" (nth 6 parts) \"\\n\"");
            builder.AppendLine("        \"ValidDays=\" (nth 7 parts) \"\\n\"");
            builder.AppendLine("        \"AutoDestroy=\" (nth 8 parts)))))");
            builder.AppendLine();
            // Runs at drawing start. It reads the record and applies the checks in order:
            // corruption, machine, clock rollback, expiry, then open count. The first failure
            // calls _violation and returns nil.
            builder.AppendLine("(defun bribevo:_validate-and-touch (/ nowDate nowCDate currentMachine payload parts savedMachine openCount firstDate lastDate maxCount validDays autoDestroy nextOpen)");
            builder.AppendLine("  (setq nowDate (getvar \"DATE\"))");
            builder.AppendLine("  (setq nowCDate (getvar \"CDATE\"))");
            builder.AppendLine("  (setq currentMachine (bribevo:_host-machine-code))");
            builder.AppendLine("  (setq payload (bribevo:_load-auth))");
            builder.AppendLine("  (if (= payload \"\")");
            builder.AppendLine("    (progn");
            // With no verifiable record, the first open writes a fresh one with count 1 and
            // passes.
            builder.AppendLine("      (bribevo:_save-auth (bribevo:_build-payload currentMachine 1 nowDate nowDate nowCDate nowCDate *bribevo-lock-max-open-count* *bribevo-lock-valid-days* *bribevo-lock-auto-destroy*))");
            builder.AppendLine("      T)");
            builder.AppendLine("    (progn");
            builder.AppendLine("      (setq parts (bribevo:_payload-parts payload))");
            builder.AppendLine("      (if (< (length parts) 9)");
            builder.AppendLine("        (bribevo:_violation \"锁图数据已损坏。\")");
            builder.AppendLine("        (progn");
            builder.AppendLine("          (setq savedMachine (nth 0 parts))");
            builder.AppendLine("          (setq openCount (atoi (nth 1 parts)))");
            builder.AppendLine("          (setq firstDate (atof (nth 2 parts)))");
            builder.AppendLine("          (setq lastDate (atof (nth 3 parts)))");
            builder.AppendLine("          (setq maxCount (atoi (nth 6 parts)))");
            builder.AppendLine("          (setq validDays (atoi (nth 7 parts)))");
            builder.AppendLine("          (setq autoDestroy (= (nth 8 parts) \"1\"))");
            builder.AppendLine("          (if (/= savedMachine currentMachine)");
            builder.AppendLine("            (bribevo:_violation \"当前机器与首次授权机器不匹配，图纸已锁定。\")");
            // DATE is a day-based value. A current value below the last stored value means the
            // system clock is behind the previous open.
            builder.AppendLine("            (if (< nowDate lastDate)");
            builder.AppendLine("              (bribevo:_violation \"检测到系统时间回拨，图纸已锁定。\")");
            // The difference is in days, so with ValidDays 30 a gap of 31.5 days fails, while
            // exactly 30 still passes.
            builder.AppendLine("              (if (> (- nowDate firstDate) validDays)");
            builder.AppendLine("                (bribevo:_violation \"图纸授权已过期。\")");
            builder.AppendLine("                (progn");
            builder.AppendLine("                  (setq nextOpen (+ openCount 1))");
            // With MaxOpenCount 50, a stored count of 49 becomes 50 and passes, while a stored 50
            // becomes 51 and fails.
            builder.AppendLine("                  (if (> nextOpen maxCount)");
            builder.AppendLine("                    (bribevo:_violation \"图纸打开次数已用尽。\")");
            builder.AppendLine("                    (progn");
            // Keeps the machine, first DATE, first CDATE and limits, and updates the count and the
            // last DATE and CDATE.
            builder.AppendLine("                      (bribevo:_save-auth (bribevo:_build-payload savedMachine nextOpen firstDate nowDate (atof (nth 4 parts)) nowCDate maxCount validDays autoDestroy))");
            builder.AppendLine("                      T))))))))))))");
            builder.AppendLine();
            // Overwrites all three records with count 0 and the current dates, which restarts both
            // the day and open limits. The reactor is installed immediately.
            builder.AppendLine("(defun c:EmbedLock ()");
            builder.AppendLine("  (bribevo:_save-auth");
            builder.AppendLine("    (bribevo:_build-payload");
            builder.AppendLine("      (bribevo:_host-machine-code)");
            builder.AppendLine("      0");
            builder.AppendLine("      (getvar \"DATE\")");
            builder.AppendLine("      (getvar \"DATE\")");
            builder.AppendLine("      (getvar \"CDATE\")");
            builder.AppendLine("      (getvar \"CDATE\")");
            builder.AppendLine("      *bribevo-lock-max-open-count*");
            builder.AppendLine("      *bribevo-lock-valid-days*");
            builder.AppendLine("      *bribevo-lock-auto-destroy*))");
            builder.AppendLine("  (bribevo:_install-reactor)");
            builder.AppendLine("  (bribevo:_safe-alert \"EmbedLock 已写入当前图纸。下次打开将开始执行次数、时效和命令拦截校验。\")");
            builder.AppendLine("  (princ))");
            builder.AppendLine();
            builder.AppendLine("(defun c:EmbedLockStatus ()");
            builder.AppendLine("  (bribevo:_safe-alert (bribevo:_status-text))");
            builder.AppendLine("  (princ))");
            builder.AppendLine();
            builder.AppendLine("(defun c:EmbedLockResetReactors ()");
            builder.AppendLine("  (bribevo:_install-reactor)");
            builder.AppendLine("  (bribevo:_safe-alert \"锁图反应器已重装。\")");
            builder.AppendLine("  (princ))");
            builder.AppendLine();
            // Defining S::STARTUP replaces any function of that name already defined in the
            // session. The reactor is installed here only when validation returns T; a violation
            // has already installed it.
            builder.AppendLine("(defun s::startup ()");
            builder.AppendLine("  (if (bribevo:_validate-and-touch)");
            builder.AppendLine("    (bribevo:_install-reactor))");
            builder.AppendLine("  (princ))");
            builder.AppendLine();
            builder.AppendLine("(princ \"\\nBRIBEVO SmartSecurity EmbedLock loaded.\")");
            return builder.ToString();
        }

        private static string BuildDrawingEncryptApplyScript(string lspPath)
        {
            // Each command sits on its own line because script files feed lines as command input.
            // The load is followed by EmbedLock and QSAVE.
            return "(load \"" + EscapeLispString(ToLispPath(lspPath)) + "\")" + Environment.NewLine +
                   "EmbedLock" + Environment.NewLine +
                   "QSAVE" + Environment.NewLine;
        }

        /// <summary>
        /// Mutates and returns the caller's object, or a new default object when null. ValidDays -5
        /// becomes 30, MaxOpenCount 0 becomes 50, XorKey "abc" becomes "73", and a blank directory
        /// becomes the desktop folder.
        /// </summary>
        private SmartSecurityDrawingEncryptOptions Normalize(SmartSecurityDrawingEncryptOptions options)
        {
            var normalized = options ?? new SmartSecurityDrawingEncryptOptions();
            if (normalized.ValidDays <= 0)
            {
                normalized.ValidDays = 30;
            }

            if (normalized.MaxOpenCount <= 0)
            {
                normalized.MaxOpenCount = 50;
            }

            int parsedXorKey;
            // int.TryParse accepts surrounding whitespace and a sign, so values such as " 12 " or
            // "-1" are kept unchanged.
            if (string.IsNullOrWhiteSpace(normalized.XorKey) || !int.TryParse(normalized.XorKey, out parsedXorKey))
            {
                normalized.XorKey = "73";
            }

            if (string.IsNullOrWhiteSpace(normalized.OutputDirectory))
            {
                normalized.OutputDirectory = GetDefaultExportDirectory();
            }

            return normalized;
        }

        private string GetSecurityRuntimeDirectory()
        {
            // Places a "security" subfolder under the print configuration catalog's runtime data
            // directory.
            return Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "security");
        }

        private string GetDefaultExportDirectory()
        {
            // The folder is not created here; callers create it before writing.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "BRIBEVO_Security");
        }

        /// <summary>
        /// Drops the extension, replaces invalid file-name characters with "_", and appends a
        /// timestamp. "Plan.dwg" becomes Plan_&lt;yyyyMMdd_HHmmss&gt;, and an unnamed drawing uses
        /// "BRIBEVO".
        /// </summary>
        private string BuildExportBaseName()
        {
            var baseName = Path.GetFileNameWithoutExtension(SafeValue(_environment.CurrentDrawingName, "BRIBEVO"));
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "BRIBEVO";
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '_');
            }

            return baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        private static string BuildForbiddenCommandsLiteral()
        {
            // Emits a quoted Lisp list such as '("COPY" "COPYCLIP" ...). Names are not escaped,
            // which holds because every entry is plain uppercase letters.
            var builder = new StringBuilder("'(");
            for (int i = 0; i < ForbiddenCommands.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(' ');
                }

                builder.Append('"').Append(ForbiddenCommands[i]).Append('"');
            }

            builder.Append(')');
            return builder.ToString();
        }

        private static string EscapeLispString(string value)
        {
            // Backslashes are doubled first so the backslashes added before quotes are not doubled
            // again. For example, a"b\c becomes a\"b\\c.
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }

        /// <summary>
        /// Has no timestamp, unlike BuildExportBaseName, so repeated script exports overwrite. The
        /// apply fallback depends on this name to find the .lsp it just wrote.
        /// </summary>
        private string BuildDrawingEncryptBaseName()
        {
            if (!string.IsNullOrWhiteSpace(_environment.CurrentDrawingName))
            {
                return Path.GetFileNameWithoutExtension(_environment.CurrentDrawingName) + "_EmbedLock";
            }

            return "EmbedLock";
        }

        private static string ToLispPath(string path)
        {
            // AutoLISP's load accepts forward slashes, which avoids having to escape backslashes
            // in the embedded path.
            return (path ?? string.Empty).Replace('\\', '/');
        }

        private static string SafeValue(string value, string fallback)
        {
            // Whitespace-only values count as missing, and all other values are returned trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Writes one line per feature, prefixed [PASS] or [BLOCK], using the validation message
        /// from TryValidateProtectionFeature.
        /// </summary>
        private void AppendProtectionCheck(StringBuilder builder, Bribevo.Core.Licensing.LicenseFeatureFlags feature, string displayName)
        {
            string message;
            if (TryValidateProtectionFeature(feature, out message))
            {
                builder.AppendLine("[PASS] " + displayName + " -> " + message);
                return;
            }

            builder.AppendLine("[BLOCK] " + displayName + " -> " + message);
        }

        /// <summary>
        /// Fourteen uppercase command names. The same array feeds the script's block list, the
        /// exported command file and the status summary, and the script compares them after
        /// uppercasing the started command.
        /// </summary>
        private static readonly string[] ForbiddenCommands =
        {
            "COPY",
            "COPYCLIP",
            "COPYBASE",
            "MOVE",
            "MIRROR",
            "ROTATE",
            "EXPLODE",
            "PLOT",
            "PRINT",
            "PDFEXPORT",
            "SAVEAS",
            "WBLOCK",
            "EXPORT",
            "DXFOUT"
        };
    }
}
