/*
 * Reads and edits the layers of the active ZWCAD drawing. Each public method fetches the active
 * document and returns an empty, zero or false result when there is none. Otherwise it locks the
 * document, opens one transaction and passes the database and transaction to private static
 * helpers, which never commit themselves. Whether a layer is "used" comes from scanning every
 * entity in every block table record, and layer names are compared case-insensitively throughout.
 * An early return after the transaction starts skips the commit, so disposing the transaction
 * discards any changes made so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZwSoft.ZwCAD.DatabaseServices;
using Bribevo.Cad.Abstractions;
using ZwApplication = ZwSoft.ZwCAD.ApplicationServices.Application;
using ZwColor = ZwSoft.ZwCAD.Colors.Color;
using ZwColorMethod = ZwSoft.ZwCAD.Colors.ColorMethod;
using ZwDatabaseServicesCAD = ZwSoft.ZwCAD.DatabaseServices;

namespace Bribevo.Host.ZWCAD;

public sealed class ZwCadLayerService : ICadLayerService
{
    public void OpenNativeLayerManager()
    {
        // The "_." prefix asks for the built-in, English-named command, and the trailing space
        // acts as Enter. The command is queued to run after this call returns, so nothing waits
        // for the dialog to close.
        ZwApplication.DocumentManager.MdiActiveDocument?.SendStringToExecute("_.LAYER ", true, false, true);
    }

    /// <summary>
    /// Builds one snapshot per layer record and returns them sorted by name, ignoring case. Records
    /// that are not layer table records are skipped. A null name becomes an empty string, both in
    /// the snapshot and in the used-name lookup.
    /// </summary>
    public IReadOnlyList<CadLayerSnapshot> GetLayers()
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return Array.Empty<CadLayerSnapshot>();
        }

        var layers = new List<CadLayerSnapshot>();
        // Using declarations dispose in reverse order, so the transaction ends before the document
        // lock is released.
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable)
        {
            return layers;
        }

        // The current layer and the used-name set are computed once before the loop, so each layer
        // only needs a string comparison and a hash lookup.
        var currentLayerName = GetLayerNameById(transaction, document.Database.Clayer);
        var usedLayerNames = CollectUsedLayerNames(document.Database, transaction);

        foreach (var layerId in layerTable)
        {
            if (transaction.GetObject(layerId, OpenMode.ForRead, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord)
            {
                continue;
            }

            layers.Add(new CadLayerSnapshot
            {
                Name = layerTableRecord.Name ?? string.Empty,
                ColorIndex = ResolveColorIndex(layerTableRecord.Color),
                IsOff = layerTableRecord.IsOff,
                IsFrozen = layerTableRecord.IsFrozen,
                IsLocked = layerTableRecord.IsLocked,
                IsDependent = layerTableRecord.IsDependent,
                IsCurrent = string.Equals(layerTableRecord.Name, currentLayerName, StringComparison.OrdinalIgnoreCase),
                IsUsed = usedLayerNames.Contains(layerTableRecord.Name ?? string.Empty)
            });
        }

        // Nothing was modified, but committing ends the read-only transaction normally instead of
        // letting dispose abort it.
        transaction.Commit();
        return layers.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns a list copied from the case-insensitive set, so a name appears once whatever casing
    /// the entities use, and the order is not defined.
    /// </summary>
    public IReadOnlyCollection<string> GetUsedLayerNames()
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return Array.Empty<string>();
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var names = CollectUsedLayerNames(document.Database, transaction);
        transaction.Commit();
        return names.ToList();
    }

    /// <summary>
    /// Creates every missing layer in a single transaction and returns how many were created, not
    /// how many were requested. A null sequence counts as empty and null entries are skipped. A
    /// repeated name is created only once, because later lookups find the record added earlier in
    /// the same transaction.
    /// </summary>
    public int EnsureLayers(IEnumerable<CadLayerDefinition> definitions)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return 0;
        }

        var count = 0;
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        foreach (var definition in definitions ?? Enumerable.Empty<CadLayerDefinition>())
        {
            if (definition is null)
            {
                continue;
            }

            if (EnsureLayerInternal(document.Database, transaction, definition))
            {
                count++;
            }
        }

        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Returns true only when the layer was newly created. It returns false when the layer already
    /// exists, when the name is blank, or when there is no document.
    /// </summary>
    public bool EnsureLayer(CadLayerDefinition definition)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null || definition is null)
        {
            return false;
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var created = EnsureLayerInternal(document.Database, transaction, definition);
        transaction.Commit();
        return created;
    }

    /// <summary>
    /// Only reads, so the transaction is disposed without a commit. An unreadable current-layer id
    /// yields an empty string.
    /// </summary>
    public string GetCurrentLayer()
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return string.Empty;
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        return (transaction.GetObject(document.Database.Clayer, OpenMode.ForRead, false) as ZwDatabaseServicesCAD.LayerTableRecord)?.Name ?? string.Empty;
    }

    /// <summary>
    /// Returns false if the name is blank or not in the layer table, leaving the current layer
    /// unchanged.
    /// </summary>
    public bool SetCurrentLayer(string layerName)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null || string.IsNullOrWhiteSpace(layerName))
        {
            return false;
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable || !layerTable.Has(layerName))
        {
            return false;
        }

        if (transaction.GetObject(layerTable[layerName], OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord)
        {
            return false;
        }

        // The layer is turned on and thawed before becoming current, because a frozen layer cannot
        // be the current layer.
        if (layerTableRecord.IsOff)
        {
            layerTableRecord.IsOff = false;
        }

        if (layerTableRecord.IsFrozen)
        {
            layerTableRecord.IsFrozen = false;
        }

        document.Database.Clayer = layerTableRecord.ObjectId;
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Sets the lock state on the named layers and returns how many actually changed state.
    /// </summary>
    public int SetLayerLocked(IEnumerable<string> layerNames, bool locked)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return 0;
        }

        // Blank names are dropped and duplicates collapse, ignoring case. For example,
        // ["A","a","B"] with locked=true and A already locked gives targets {A,B} and a result of
        // 1.
        var targets = new HashSet<string>((layerNames ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)), StringComparer.OrdinalIgnoreCase);
        if (targets.Count == 0)
        {
            return 0;
        }

        var count = 0;
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable)
        {
            return 0;
        }

        foreach (var layerName in targets)
        {
            if (!layerTable.Has(layerName))
            {
                continue;
            }

            if (transaction.GetObject(layerTable[layerName], OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord)
            {
                continue;
            }

            if (layerTableRecord.IsLocked != locked)
            {
                layerTableRecord.IsLocked = locked;
                count++;
            }
        }

        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Erases layers that no entity references and returns the number erased. Layer "0",
    /// "DEFPOINTS", any non-blank caller-supplied names and the current layer are never erased.
    /// Dependent, frozen and off layers are also kept even when unused.
    /// </summary>
    public int DeleteUnusedLayers(IEnumerable<string> protectedLayerNames)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return 0;
        }

        var deleted = 0;
        var protectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "0",
            "DEFPOINTS"
        };
        foreach (var protectedLayerName in protectedLayerNames ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(protectedLayerName))
            {
                protectedNames.Add(protectedLayerName);
            }
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable)
        {
            return 0;
        }

        // The used-name set is computed once from all block table records, so a layer referenced
        // only inside a block definition still counts as used.
        var usedLayerNames = CollectUsedLayerNames(document.Database, transaction);
        var currentLayerName = GetLayerNameById(transaction, document.Database.Clayer);
        if (!string.IsNullOrWhiteSpace(currentLayerName))
        {
            protectedNames.Add(currentLayerName);
        }

        // Ids are collected first and erased in a second pass, so the layer table is not changed
        // while it is being enumerated.
        var layerIdsToErase = new List<ZwDatabaseServicesCAD.ObjectId>();
        foreach (var layerId in layerTable)
        {
            if (transaction.GetObject(layerId, OpenMode.ForRead, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord)
            {
                continue;
            }

            if (protectedNames.Contains(layerTableRecord.Name ?? string.Empty) || layerTableRecord.IsDependent || layerTableRecord.IsFrozen || layerTableRecord.IsOff)
            {
                continue;
            }

            if (usedLayerNames.Contains(layerTableRecord.Name ?? string.Empty))
            {
                continue;
            }

            layerIdsToErase.Add(layerId);
        }

        foreach (var layerId in layerIdsToErase)
        {
            // Each record is reopened for write, and one already erased is skipped so it is not
            // counted twice.
            if (transaction.GetObject(layerId, OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord || layerTableRecord.IsErased)
            {
                continue;
            }

            layerTableRecord.Erase(true);
            deleted++;
        }

        transaction.Commit();
        return deleted;
    }

    /// <summary>
    /// Commits only when the helper succeeds. On failure, disposing the transaction discards any
    /// fallback-layer change the helper had already made.
    /// </summary>
    public bool TurnOffLayer(string layerName)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null || string.IsNullOrWhiteSpace(layerName))
        {
            return false;
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var success = TurnOffLayerInternal(document.Database, transaction, layerName);
        if (success)
        {
            transaction.Commit();
        }

        return success;
    }

    /// <summary>
    /// Follows the same commit-on-success rule as TurnOffLayer, so a failed isolate leaves every
    /// layer as it was.
    /// </summary>
    public bool IsolateLayer(string layerName)
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null || string.IsNullOrWhiteSpace(layerName))
        {
            return false;
        }

        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var success = IsolateLayerInternal(document.Database, transaction, layerName);
        if (success)
        {
            transaction.Commit();
        }

        return success;
    }

    /// <summary>
    /// Returns the number of layers switched from off to on. Frozen layers stay frozen, and every
    /// record is opened for write even when it is already on.
    /// </summary>
    public int TurnOnAllLayers()
    {
        var document = ZwApplication.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return 0;
        }

        var count = 0;
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        if (transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable)
        {
            return 0;
        }

        foreach (var layerId in layerTable)
        {
            if (transaction.GetObject(layerId, OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord)
            {
                continue;
            }

            if (layerTableRecord.IsOff)
            {
                layerTableRecord.IsOff = false;
                count++;
            }
        }

        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Returns true only when it adds a new layer. It returns false for a null or blank name, a
    /// missing layer table, or a name that already exists.
    /// </summary>
    private static bool EnsureLayerInternal(
        ZwSoft.ZwCAD.DatabaseServices.Database database,
        ZwSoft.ZwCAD.DatabaseServices.Transaction transaction,
        CadLayerDefinition definition)
    {
        if (definition is null || string.IsNullOrWhiteSpace(definition.Name))
        {
            return false;
        }

        if (transaction.GetObject(database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable)
        {
            return false;
        }

        if (layerTable.Has(definition.Name))
        {
            return false;
        }

        // The table was opened for read, so it is upgraded to write before Add. The record must be
        // added to the table before it is registered with the transaction.
        layerTable.UpgradeOpen();
        var layerTableRecord = new ZwDatabaseServicesCAD.LayerTableRecord
        {
            Name = definition.Name,
            Color = ZwColor.FromColorIndex(ZwColorMethod.ByAci, definition.ColorIndex)
        };

        layerTable.Add(layerTableRecord);
        transaction.AddNewlyCreatedDBObject(layerTableRecord, true);
        return true;
    }

    /// <summary>
    /// Gathers the layer names of all non-erased entities in every block table record, including
    /// layouts and block definitions. Blank layer names are ignored, and the set ignores case. If
    /// the block table cannot be read, the set is returned empty.
    /// </summary>
    private static HashSet<string> CollectUsedLayerNames(
        ZwSoft.ZwCAD.DatabaseServices.Database database,
        ZwSoft.ZwCAD.DatabaseServices.Transaction transaction)
    {
        var usedLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (transaction.GetObject(database.BlockTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.BlockTable blockTable)
        {
            return usedLayerNames;
        }

        foreach (var blockId in blockTable)
        {
            if (transaction.GetObject(blockId, OpenMode.ForRead, false) is not ZwDatabaseServicesCAD.BlockTableRecord blockTableRecord)
            {
                continue;
            }

            foreach (var objectId in blockTableRecord)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not ZwDatabaseServicesCAD.Entity entity || entity.IsErased)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(entity.Layer))
                {
                    usedLayerNames.Add(entity.Layer);
                }
            }
        }

        return usedLayerNames;
    }

    /// <summary>
    /// Returns an empty string for a null transaction, a null id, or an id that does not open as a
    /// layer table record.
    /// </summary>
    private static string GetLayerNameById(ZwDatabaseServicesCAD.Transaction transaction, ZwDatabaseServicesCAD.ObjectId layerId)
    {
        if (transaction is null || layerId.IsNull)
        {
            return string.Empty;
        }

        return (transaction.GetObject(layerId, OpenMode.ForRead, false) as ZwDatabaseServicesCAD.LayerTableRecord)?.Name ?? string.Empty;
    }

    /// <summary>
    /// A null color, or an index of 0 or below, maps to 7. For example, index 1 stays 1, while 0
    /// becomes 7.
    /// </summary>
    private static short ResolveColorIndex(ZwColor color)
    {
        return color is null || color.ColorIndex <= 0 ? (short)7 : color.ColorIndex;
    }

    /// <summary>
    /// Turns the target layer off and returns false if the layer is missing. If the target is the
    /// current layer, it first makes another layer current, because the current layer would
    /// otherwise be turned off. That fallback is turned on and thawed; the method fails if no
    /// fallback exists.
    /// </summary>
    private static bool TurnOffLayerInternal(
        ZwSoft.ZwCAD.DatabaseServices.Database database,
        ZwSoft.ZwCAD.DatabaseServices.Transaction transaction,
        string targetLayerName)
    {
        if (transaction.GetObject(database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable || !layerTable.Has(targetLayerName))
        {
            return false;
        }

        if (transaction.GetObject(layerTable[targetLayerName], OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord targetLayer)
        {
            return false;
        }

        if (string.Equals(GetLayerNameById(transaction, database.Clayer), targetLayerName, StringComparison.OrdinalIgnoreCase))
        {
            var fallbackLayerName = FindFallbackCurrentLayerName(layerTable, transaction, targetLayerName);
            if (string.IsNullOrWhiteSpace(fallbackLayerName))
            {
                return false;
            }

            // The fallback name came from this same table, so the lookup by name finds the record
            // it returned.
            if (transaction.GetObject(layerTable[fallbackLayerName], OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord fallbackTable)
            {
                return false;
            }

            if (fallbackTable.IsOff)
            {
                fallbackTable.IsOff = false;
            }

            if (fallbackTable.IsFrozen)
            {
                fallbackTable.IsFrozen = false;
            }

            database.Clayer = fallbackTable.ObjectId;
        }

        targetLayer.IsOff = true;
        return true;
    }

    /// <summary>
    /// Makes the target visible and turns off every other layer except the current one. A
    /// non-dependent target is turned on, thawed and made current. For example, with layers 0
    /// (current), A and B, isolating A leaves only A on. If A is dependent, the current layer stays
    /// 0, so A and 0 stay on and B goes off.
    /// </summary>
    private static bool IsolateLayerInternal(
        ZwSoft.ZwCAD.DatabaseServices.Database database,
        ZwSoft.ZwCAD.DatabaseServices.Transaction transaction,
        string targetLayerName)
    {
        if (transaction.GetObject(database.LayerTableId, OpenMode.ForRead) is not ZwDatabaseServicesCAD.LayerTable layerTable || !layerTable.Has(targetLayerName))
        {
            return false;
        }

        if (transaction.GetObject(layerTable[targetLayerName], OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord targetLayer)
        {
            return false;
        }

        if (!targetLayer.IsDependent)
        {
            if (targetLayer.IsOff)
            {
                targetLayer.IsOff = false;
            }

            if (targetLayer.IsFrozen)
            {
                targetLayer.IsFrozen = false;
            }

            database.Clayer = targetLayer.ObjectId;
        }

        // The current layer is read again after the change above, so whichever layer ended up
        // current is kept on.
        var currentLayerName = GetLayerNameById(transaction, database.Clayer);
        foreach (var layerId in layerTable)
        {
            if (transaction.GetObject(layerId, OpenMode.ForWrite, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerRecord)
            {
                continue;
            }

            var shouldStayOn = string.Equals(layerRecord.Name, targetLayerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(layerRecord.Name, currentLayerName, StringComparison.OrdinalIgnoreCase);
            // Only the off flag is set. Frozen layers keep their frozen state, and a frozen
            // dependent target stays frozen.
            layerRecord.IsOff = !shouldStayOn;
        }

        return true;
    }

    /// <summary>
    /// Prefers layer "0" unless "0" is the excluded name. Otherwise it takes the first
    /// non-dependent, non-excluded layer in table order and returns null when none exists. Whether
    /// that layer is frozen is not checked here.
    /// </summary>
    private static string FindFallbackCurrentLayerName(
        ZwDatabaseServicesCAD.LayerTable layerTable,
        ZwDatabaseServicesCAD.Transaction transaction,
        string excludedLayerName)
    {
        if (layerTable.Has("0") && !string.Equals("0", excludedLayerName, StringComparison.OrdinalIgnoreCase))
        {
            return "0";
        }

        foreach (var layerId in layerTable)
        {
            if (transaction.GetObject(layerId, OpenMode.ForRead, false) is not ZwDatabaseServicesCAD.LayerTableRecord layerTableRecord)
            {
                continue;
            }

            if (layerTableRecord.IsDependent || string.Equals(layerTableRecord.Name, excludedLayerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return layerTableRecord.Name;
        }

        return null;
    }
}
