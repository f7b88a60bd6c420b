/*
 * Embeds an encoded lock grant in DWG drawings and checks it again each time a drawing opens.
 * SmartSecurityDrawingLockCodec encodes the grant, and the result is stored as one text value in
 * every Xrecord listed in XRecordNames, inside a dictionary named BRIBEVO_EMBED_LOCK in the
 * named-object dictionary. Reading returns the first non-blank text found.
 * TryApplyLockToCurrentDrawing writes to the open, saved drawing and queues a quick save, while
 * TryExportLockedDrawingCopy writes into a copied file through a side database.
 * EnsureRuntimeMonitor subscribes to document creation once per instance; for each opened drawing
 * it stores an updated grant when the runtime asks for it, or warns the user when access is
 * refused.
 */
using System;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using Bribevo.Core.Licensing;
using Bribevo.Core.Security;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadDrawingLockBridge : ISmartSecurityDrawingLockBridge
    {
        /// <summary>
        /// Set on first EnsureRuntimeMonitor call and never cleared, so the DocumentCreated handler
        /// is attached at most once per instance and is never detached.
        /// </summary>
        private bool _monitorInstalled;

        public bool TryApplyLockToCurrentDrawing(SmartSecurityDrawingLockGrant grant, out string message)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            // The drawing must already be saved (non-blank Filename); otherwise nothing is written
            // and a message explains why.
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
                    // The lock is written and committed before the save is queued, so the quick
                    // save sees the new Xrecords.
                    WriteEncodedLock(document.Database, transaction, SmartSecurityDrawingLockCodec.Encode(grant));
                    transaction.Commit();
                }

                // SendStringToExecute only queues the command; the trailing space acts as Enter,
                // and the save runs after this method has returned true, so success here means the
                // lock was committed, not yet saved to disk.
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
            // The source must exist on disk. The target directory is created if needed, and an
            // existing target file is overwritten by the copy.
            if (string.IsNullOrWhiteSpace(sourceDrawingPath) || !System.IO.File.Exists(sourceDrawingPath))
            {
                message = "源图纸不存在。";
                return false;
            }

            try
            {
                var targetDirectory = System.IO.Path.GetDirectoryName(targetDrawingPath);
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    System.IO.Directory.CreateDirectory(targetDirectory);
                }

                System.IO.File.Copy(sourceDrawingPath, targetDrawingPath, true);
                // The side database has no default drawing and no document. CloseInput(true) loads
                // every object and releases the file, so SaveAs can write back to the same path
                // that was read.
                using (var localDatabase = new Database(false, true))
                {
                    localDatabase.ReadDwgFile(targetDrawingPath, FileOpenMode.OpenForReadAndWriteNoShare, true, string.Empty);
                    localDatabase.CloseInput(true);
                    using (var transaction = localDatabase.TransactionManager.StartTransaction())
                    {
                        WriteEncodedLock(localDatabase, transaction, SmartSecurityDrawingLockCodec.Encode(grant));
                        transaction.Commit();
                    }

                    // The copy is saved in the current DWG version, so the target may be a newer
                    // format than the source; if a step after the copy throws, the copied file
                    // stays at the target path and false is returned.
                    localDatabase.SaveAs(targetDrawingPath, DwgVersion.Current);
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

        public void EnsureRuntimeMonitor()
        {
            if (_monitorInstalled)
            {
                return;
            }

            Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            _monitorInstalled = true;

            // DocumentCreated only reports documents opened later, so a drawing that is already
            // active is checked at once.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                ValidateAndTouch(document);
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
        /// Unsaved drawings and drawings without a decodable grant are left alone. Otherwise the
        /// grant is checked against this machine's code and the current UTC time.
        /// </summary>
        private void ValidateAndTouch(Document document)
        {
            if (document == null || document.Database == null || string.IsNullOrWhiteSpace(document.Database.Filename))
            {
                return;
            }

            // Any exception thrown during the read, the check or the write is swallowed, so a
            // failure leaves the drawing open with no notice.
            try
            {
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    if (!TryReadGrant(document.Database, transaction, out var grant))
                    {
                        transaction.Commit();
                        return;
                    }

                    var validation = SmartSecurityDrawingLockRuntime.ValidateAndTouch(
                        grant,
                        LicenseMachineCodeService.BuildMachineCode(),
                        DateTime.UtcNow);
                    // The stored grant is replaced only when access is allowed and the runtime
                    // supplies an updated grant. A quick save is then queued so the change reaches
                    // the file.
                    if (validation.IsAllowed && validation.ShouldPersistUpdate && validation.UpdatedGrant != null)
                    {
                        WriteEncodedLock(document.Database, transaction, SmartSecurityDrawingLockCodec.Encode(validation.UpdatedGrant));
                        transaction.Commit();
                        document.SendStringToExecute("_.QSAVE ", true, false, false);
                        return;
                    }

                    // A refused drawing is not modified; the warning box is shown while the
                    // document lock and transaction are still held, and the drawing stays open.
                    if (!validation.IsAllowed)
                    {
                        transaction.Commit();
                    System.Windows.Forms.MessageBox.Show(
                        validation.Message + Environment.NewLine + "图纸已进入安全锁定状态：插件不会清空、保存或关闭当前图纸。",
                        "星河设计 - 图纸保护",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                        return;
                    }

                    transaction.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// ReadEncodedLock returns an empty string when no lock is stored, and the codec's
        /// TryDecode decides whether that counts as a grant.
        /// </summary>
        private static bool TryReadGrant(Database database, Transaction transaction, out SmartSecurityDrawingLockGrant grant)
        {
            grant = null;
            return SmartSecurityDrawingLockCodec.TryDecode(ReadEncodedLock(database, transaction), out grant);
        }

        /// <summary>
        /// Records are tried in XRecordNames order and non-text entries are skipped, so the first
        /// non-blank text wins even if later records hold different values; a missing lock
        /// dictionary gives an empty string.
        /// </summary>
        private static string ReadEncodedLock(Database database, Transaction transaction)
        {
            var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!namedObjects.Contains("BRIBEVO_EMBED_LOCK"))
            {
                return string.Empty;
            }

            var lockDictionaryId = namedObjects.GetAt("BRIBEVO_EMBED_LOCK");
            var lockDictionary = (DBDictionary)transaction.GetObject(lockDictionaryId, OpenMode.ForRead);
            foreach (var recordName in SmartSecurityDrawingLockCodec.XRecordNames)
            {
                if (!lockDictionary.Contains(recordName))
                {
                    continue;
                }

                var record = (Xrecord)transaction.GetObject(lockDictionary.GetAt(recordName), OpenMode.ForRead);
                var data = record?.Data;
                if (data == null)
                {
                    continue;
                }

                var enumerator = data.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var value = enumerator.Current;
                    if (value.TypeCode != (short)DxfCode.Text)
                    {
                        continue;
                    }

                    var text = value.Value as string;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Creates the lock dictionary if it is absent and writes the same single-text buffer into
        /// every record in XRecordNames, replacing existing data. A null encoding is stored as
        /// empty text, and records with other names are left untouched.
        /// </summary>
        private static void WriteEncodedLock(Database database, Transaction transaction, string encoded)
        {
            var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary lockDictionary;
            if (namedObjects.Contains("BRIBEVO_EMBED_LOCK"))
            {
                lockDictionary = (DBDictionary)transaction.GetObject(namedObjects.GetAt("BRIBEVO_EMBED_LOCK"), OpenMode.ForWrite);
            }
            else
            {
                lockDictionary = new DBDictionary();
                namedObjects.SetAt("BRIBEVO_EMBED_LOCK", lockDictionary);
                transaction.AddNewlyCreatedDBObject(lockDictionary, true);
            }

            var data = new ResultBuffer(new TypedValue((short)DxfCode.Text, encoded ?? string.Empty));
            foreach (var recordName in SmartSecurityDrawingLockCodec.XRecordNames)
            {
                if (lockDictionary.Contains(recordName))
                {
                    var record = (Xrecord)transaction.GetObject(lockDictionary.GetAt(recordName), OpenMode.ForWrite);
                    record.Data = data;
                }
                else
                {
                    var record = new Xrecord { Data = data };
                    lockDictionary.SetAt(recordName, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
            }
        }
    }
}
