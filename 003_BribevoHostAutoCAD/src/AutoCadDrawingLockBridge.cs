/*
 * Embeds an encoded usage grant in a drawing and checks that grant each time a drawing opens.
 * SmartSecurityDrawingLockCodec produces the encoded text. The text is stored as the same single
 * Text entry in one Xrecord for each name in XRecordNames, under the BRIBEVO_EMBED_LOCK entry of
 * the named objects dictionary. Applying a lock writes into the active saved drawing and queues
 * QSAVE. Exporting copies a file and writes into the copy through a side database.
 * EnsureRuntimeMonitor subscribes once to DocumentCreated. Each opened drawing's grant is passed,
 * with the machine code and UTC time, to SmartSecurityDrawingLockRuntime, which either persists an
 * updated grant or triggers a warning.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Bribevo.Core.Security;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadDrawingLockBridge : ISmartSecurityDrawingLockBridge
    {
        /// <summary>
        /// Set by the first EnsureRuntimeMonitor call so that later calls do not attach duplicate
        /// DocumentCreated handlers.
        /// </summary>
        private bool _monitorInstalled;

        public bool TryApplyLockToCurrentDrawing(SmartSecurityDrawingLockGrant grant, out string message)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            // The drawing needs a non-blank Filename, because a drawing that has never been saved
            // has no file for QSAVE to update.
            if (document == null || document.Database == null || string.IsNullOrWhiteSpace(document.Database.Filename))
            {
                message = "当前没有已保存的活动图纸。";
                return false;
            }

            try
            {
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The lock is committed before QSAVE is queued, so the save picks up the new
                    // Xrecords.
                    WriteEncodedLock(document.Database, transaction, SmartSecurityDrawingLockCodec.Encode(grant));
                    transaction.Commit();
                }

                // SendStringToExecute queues the command to run after this method returns, so
                // success is reported before the save has actually happened; the trailing space
                // acts as Enter.
                document.SendStringToExecute("_.QSAVE ", true, false, false);
                message = "当前图纸已写入加密锁，关闭后再次打开将自动扣减打开次数。";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        public bool TryExportLockedDrawingCopy(string sourceDrawingPath, string targetDrawingPath, SmartSecurityDrawingLockGrant grant, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(sourceDrawingPath) || !File.Exists(sourceDrawingPath))
            {
                message = "源图纸不存在。";
                return false;
            }

            try
            {
                var directory = Path.GetDirectoryName(targetDrawingPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Any existing file at the target path is overwritten, and the lock is written
                // into the copy, not into the source.
                File.Copy(sourceDrawingPath, targetDrawingPath, true);

                // Using a database without default contents and without a document lets the copy
                // be edited without opening it in the editor.
                using (var targetDatabase = new Database(false, true))
                {
                    targetDatabase.ReadDwgFile(targetDrawingPath, FileOpenMode.OpenForReadAndWriteNoShare, true, string.Empty);
                    // CloseInput(true) reads the whole file and releases it, which lets SaveAs
                    // later write back to the same path.
                    targetDatabase.CloseInput(true);
                    using (var transaction = targetDatabase.TransactionManager.StartTransaction())
                    {
                        WriteEncodedLock(targetDatabase, transaction, SmartSecurityDrawingLockCodec.Encode(grant));
                        transaction.Commit();
                    }

                    // Overwrites the copy in the AC1027 format, whatever format the source file
                    // used.
                    targetDatabase.SaveAs(targetDrawingPath, DwgVersion.AC1027);
                }

                message = "导出副本已直接写入锁图数据，只导出一个 DWG 文件。";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The first call also checks the drawing that is already open, since DocumentCreated does
        /// not fire for that drawing.
        /// </summary>
        public void EnsureRuntimeMonitor()
        {
            if (_monitorInstalled)
            {
                return;
            }

            Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            _monitorInstalled = true;

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                ValidateAndTouch(document);
            }
        }

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e == null || e.Document == null)
            {
                return;
            }

            ValidateAndTouch(e.Document);
        }

        /// <summary>
        /// Skips unsaved drawings. When no decodable grant is found, the empty transaction is
        /// committed and the drawing is left unchanged.
        /// </summary>
        private void ValidateAndTouch(Document document)
        {
            if (document == null || document.Database == null || string.IsNullOrWhiteSpace(document.Database.Filename))
            {
                return;
            }

            // Any exception while reading, validating or writing is swallowed, so a failure leaves
            // the drawing open and shows no message.
            try
            {
                using (var lockRef = document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    SmartSecurityDrawingLockGrant grant;
                    if (!TryReadGrant(document.Database, transaction, out grant))
                    {
                        transaction.Commit();
                        return;
                    }

                    // The runtime decides from the grant, this machine's code and the current UTC
                    // time whether opening is allowed and whether the grant must be rewritten.
                    var result = SmartSecurityDrawingLockRuntime.ValidateAndTouch(grant, Bribevo.Core.Licensing.LicenseMachineCodeService.BuildMachineCode(), DateTime.UtcNow);
                    // The updated grant is written back only when opening is allowed and the
                    // runtime asks for it; the commit comes before QSAVE is queued, as in
                    // TryApplyLockToCurrentDrawing.
                    if (result.IsAllowed && result.ShouldPersistUpdate && result.UpdatedGrant != null)
                    {
                        WriteEncodedLock(document.Database, transaction, SmartSecurityDrawingLockCodec.Encode(result.UpdatedGrant));
                        transaction.Commit();
                        document.SendStringToExecute("_.QSAVE ", true, false, false);
                        return;
                    }

                    // When opening is denied, only a warning is shown; the drawing itself is not
                    // modified, saved or closed.
                    if (!result.IsAllowed)
                    {
                        transaction.Commit();
                        MessageBox.Show(
                            result.Message + Environment.NewLine + "图纸已进入安全锁定状态：插件不会清空、保存或关闭当前图纸。",
                            "华岳设计 - 图纸保护",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    transaction.Commit();
                }
            }
            catch
            {
            }
        }

        private static bool TryReadGrant(Database database, Transaction transaction, out SmartSecurityDrawingLockGrant grant)
        {
            grant = null;
            // The text passed to the decoder is empty when no lock is stored, and the decoder
            // alone decides whether the text holds a grant.
            return SmartSecurityDrawingLockCodec.TryDecode(ReadEncodedLock(database, transaction), out grant);
        }

        private static string ReadEncodedLock(Database database, Transaction transaction)
        {
            var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!named.Contains("BRIBEVO_EMBED_LOCK"))
            {
                return string.Empty;
            }

            var dictionary = (DBDictionary)transaction.GetObject(named.GetAt("BRIBEVO_EMBED_LOCK"), OpenMode.ForRead);
            // Records are read in XRecordNames order, and the first Text entry that is not blank
            // is returned. Every record gets the same text when written, so any one surviving
            // record is enough to read the grant.
            foreach (var recordName in SmartSecurityDrawingLockCodec.XRecordNames)
            {
                if (!dictionary.Contains(recordName))
                {
                    continue;
                }

                var xrecord = (Xrecord)transaction.GetObject(dictionary.GetAt(recordName), OpenMode.ForRead);
                if (xrecord == null || xrecord.Data == null)
                {
                    continue;
                }

                var values = xrecord.Data.GetEnumerator();
                while (values.MoveNext())
                {
                    var typed = values.Current;
                    // Entries with any other DXF type code are ignored.
                    if (typed.TypeCode == (short)DxfCode.Text)
                    {
                        var text = typed.Value as string;
                        if (text != null && !string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Creates the lock dictionary when it is missing, registers it with the transaction, then
        /// writes the text into every record named in XRecordNames.
        /// </summary>
        private static void WriteEncodedLock(Database database, Transaction transaction, string encoded)
        {
            var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary dictionary;
            if (named.Contains("BRIBEVO_EMBED_LOCK"))
            {
                dictionary = (DBDictionary)transaction.GetObject(named.GetAt("BRIBEVO_EMBED_LOCK"), OpenMode.ForWrite);
            }
            else
            {
                dictionary = new DBDictionary();
                named.SetAt("BRIBEVO_EMBED_LOCK", dictionary);
                transaction.AddNewlyCreatedDBObject(dictionary, true);
            }

            // A null encoded value is stored as empty text. One buffer is shared by every record.
            var buffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, encoded ?? string.Empty));
            foreach (var recordName in SmartSecurityDrawingLockCodec.XRecordNames)
            {
                if (dictionary.Contains(recordName))
                {
                    var existing = (Xrecord)transaction.GetObject(dictionary.GetAt(recordName), OpenMode.ForWrite);
                    // Existing Xrecords have their data replaced in place rather than being
                    // recreated.
                    existing.Data = buffer;
                    continue;
                }

                var xrecord = new Xrecord();
                xrecord.Data = buffer;
                dictionary.SetAt(recordName, xrecord);
                transaction.AddNewlyCreatedDBObject(xrecord, true);
            }
        }
    }
}
