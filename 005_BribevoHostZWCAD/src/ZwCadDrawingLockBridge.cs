/*
 * Stores an encoded access grant inside DWG files and checks it each time a drawing is opened. The
 * grant string from the codec is kept in a named-objects sub-dictionary under a fixed key. It is
 * written as one text value into every xrecord name the codec lists, and read back from the first
 * one that still holds text. Grants can be written into the active saved drawing or into a copied
 * DWG opened without the editor. EnsureRuntimeMonitor hooks document creation, so every drawing
 * opened later goes through ValidateAndTouch. That method checks the grant against this machine's
 * code and the current UTC time, then either saves an updated grant or shows a warning.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Bribevo.Core.Licensing;
using Bribevo.Core.Security;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using Application = ZwSoft.ZwCAD.ApplicationServices.Application;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadDrawingLockBridge : ISmartSecurityDrawingLockBridge
    {
        /// <summary>
        /// Key in the named objects dictionary under which the lock sub-dictionary lives. Reading
        /// and writing both depend on it staying unchanged.
        /// </summary>
        private const string LockDictionaryKey = "BRIBEVO_EMBED_LOCK";

        /// <summary>
        /// Guards against subscribing to DocumentCreated more than once, which would validate and
        /// update each drawing several times per open.
        /// </summary>
        private bool _monitorInstalled;

        public bool TryApplyLockToCurrentDrawing(SmartSecurityDrawingLockGrant grant, out string message)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            // Only drawings that already have a file name are accepted, because the lock is
            // persisted by quick-saving to that file.
            if (document == null || document.Database == null || string.IsNullOrWhiteSpace(document.Database.Filename))
            {
                message = "当前没有已保存的活动图纸。";
                return false;
            }

            try
            {
                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        // The encoded grant is written and committed under a document lock before
                        // any save is requested.
                        WriteEncodedLock(document.Database, transaction, SmartSecurityDrawingLockCodec.Encode(grant));
                        transaction.Commit();
                    }
                }

                // Queues a quick save on the command line, with the trailing space acting as
                // Enter, so the committed lock reaches the file on disk.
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
            // Fails early on a missing source, before anything is created or overwritten at the
            // target.
            if (string.IsNullOrWhiteSpace(sourceDrawingPath) || !File.Exists(sourceDrawingPath))
            {
                message = "源图纸不存在。";
                return false;
            }

            try
            {
                var targetDirectory = Path.GetDirectoryName(targetDrawingPath);
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    // Creates the target folder if needed. A bare file name has no directory part
                    // and skips this step.
                    Directory.CreateDirectory(targetDirectory);
                }

                // The copy overwrites an existing target, so the lock is written into the copy and
                // the source file stays untouched.
                File.Copy(sourceDrawingPath, targetDrawingPath, true);
                // A side database with no default drawing and no editor document, so the copy is
                // edited without opening it in the UI.
                using (var database = new Database(false, true))
                {
                    database.ReadDwgFile(targetDrawingPath, FileOpenMode.OpenForReadAndWriteNoShare, true, string.Empty);
                    // CloseInput fully loads the file and releases it, which lets SaveAs write
                    // back to the same path that was just read.
                    database.CloseInput(true);
                    using (var transaction = database.TransactionManager.StartTransaction())
                    {
                        WriteEncodedLock(database, transaction, SmartSecurityDrawingLockCodec.Encode(grant));
                        transaction.Commit();
                    }

                    // Saves the copy in a fixed DWG format, whatever format the source had.
                    database.SaveAs(targetDrawingPath, DwgVersion.AC1027);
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
        /// Idempotent through _monitorInstalled. The handler is attached first, then the
        /// already-open active document is checked, because DocumentCreated will not fire for it.
        /// </summary>
        public void EnsureRuntimeMonitor()
        {
            if (_monitorInstalled)
            {
                return;
            }

            Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            _monitorInstalled = true;
            var activeDocument = Application.DocumentManager.MdiActiveDocument;
            if (activeDocument != null)
            {
                ValidateAndTouch(activeDocument);
            }
        }

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e?.Document == null)
            {
                return;
            }

            ValidateAndTouch(e.Document);
        }

        /// <summary>
        /// Unsaved drawings are skipped, since they carry no stored lock and cannot be quick-saved.
        /// </summary>
        private void ValidateAndTouch(Document document)
        {
            if (document == null || document.Database == null || string.IsNullOrWhiteSpace(document.Database.Filename))
            {
                return;
            }

            try
            {
                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        // A drawing without a readable grant is left as is; the commit only ends
                        // the read-only transaction.
                        if (!TryReadGrant(document.Database, transaction, out SmartSecurityDrawingLockGrant grant))
                        {
                            transaction.Commit();
                            return;
                        }

                        var validation = SmartSecurityDrawingLockRuntime.ValidateAndTouch(
                            grant,
                            LicenseMachineCodeService.BuildMachineCode(),
                            DateTime.UtcNow);

                        // An allowed open that changes the grant, such as an updated open count,
                        // is written back and committed, and a quick save is queued so the change
                        // persists.
                        if (validation.IsAllowed && validation.ShouldPersistUpdate && validation.UpdatedGrant != null)
                        {
                            WriteEncodedLock(document.Database, transaction, SmartSecurityDrawingLockCodec.Encode(validation.UpdatedGrant));
                            transaction.Commit();
                            document.SendStringToExecute("_.QSAVE ", true, false, false);
                            return;
                        }

                        // A refused open writes nothing and only shows a warning. The drawing
                        // stays open and unchanged.
                        if (!validation.IsAllowed)
                        {
                            transaction.Commit();
                            MessageBox.Show(
                                validation.Message + Environment.NewLine + "图纸已进入安全锁定状态：插件不会清空、保存或关闭当前图纸。",
                                "示例设计 - 图纸保护",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            return;
                        }

                        transaction.Commit();
                    }
                }
            }
            catch
            {
            }
        }

        private static bool TryReadGrant(Database database, Transaction transaction, out SmartSecurityDrawingLockGrant grant)
        {
            grant = null;
            // When no lock is present, an empty string goes to the codec, whose TryDecode result
            // decides what is reported.
            return SmartSecurityDrawingLockCodec.TryDecode(ReadEncodedLock(database, transaction), out grant);
        }

        private static string ReadEncodedLock(Database database, Transaction transaction)
        {
            // Opened for read only, so reading never changes the drawing.
            var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!dictionary.Contains(LockDictionaryKey))
            {
                return string.Empty;
            }

            var objectId = dictionary.GetAt(LockDictionaryKey);
            var lockDictionary = (DBDictionary)transaction.GetObject(objectId, OpenMode.ForRead);
            // Xrecords are tried in codec order, and missing or empty ones are skipped. If the
            // first name was removed but the second still holds text, that second value is
            // returned.
            foreach (var xrecordName in SmartSecurityDrawingLockCodec.XRecordNames)
            {
                if (!lockDictionary.Contains(xrecordName))
                {
                    continue;
                }

                var xrecord = (Xrecord)transaction.GetObject(lockDictionary.GetAt(xrecordName), OpenMode.ForRead);
                if (xrecord?.Data == null)
                {
                    continue;
                }

                foreach (var item in xrecord.Data)
                {
                    // Only text group codes are considered, and blank strings are passed over in
                    // favour of the next candidate.
                    if (item.TypeCode != (short)DxfCode.Text)
                    {
                        continue;
                    }

                    var value = item.Value as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return string.Empty;
        }

        private static void WriteEncodedLock(Database database, Transaction transaction, string encoded)
        {
            // The sub-dictionary is created on first write and reused afterwards, so repeated
            // writes never add a second entry under the key.
            var dictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary lockDictionary;
            if (dictionary.Contains(LockDictionaryKey))
            {
                var objectId = dictionary.GetAt(LockDictionaryKey);
                lockDictionary = (DBDictionary)transaction.GetObject(objectId, OpenMode.ForWrite);
            }
            else
            {
                lockDictionary = new DBDictionary();
                dictionary.SetAt(LockDictionaryKey, lockDictionary);
                transaction.AddNewlyCreatedDBObject(lockDictionary, true);
            }

            // One buffer holding a single text value (null becomes empty) goes into every xrecord
            // name, replacing any earlier data. All copies therefore agree after a write.
            var resultBuffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, encoded ?? string.Empty));
            foreach (var xrecordName in SmartSecurityDrawingLockCodec.XRecordNames)
            {
                if (lockDictionary.Contains(xrecordName))
                {
                    var existing = (Xrecord)transaction.GetObject(lockDictionary.GetAt(xrecordName), OpenMode.ForWrite);
                    existing.Data = resultBuffer;
                    continue;
                }

                var xrecord = new Xrecord { Data = resultBuffer };
                lockDictionary.SetAt(xrecordName, xrecord);
                // New xrecords must be registered with the transaction, or they would not be
                // committed with the dictionary entry.
                transaction.AddNewlyCreatedDBObject(xrecord, true);
            }
        }
    }
}
