/*
 * Reads and writes the legend item list and the dialog state as JSON files using
 * DataContractJsonSerializer. Data passes through the catalog service normalizers both when read
 * and when written. A missing file is created with an empty list or a default state before
 * returning, so the load methods also write to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class IndustrialLegendStorageService
    {
        private readonly IndustrialLegendCatalogService _catalogService;

        public IndustrialLegendStorageService(IndustrialLegendCatalogService catalogService)
        {
            _catalogService = catalogService ?? throw new ArgumentNullException(nameof(catalogService));
        }

        public IReadOnlyList<IndustrialLegendItem> LoadItems(string catalogPath)
        {
            // A missing catalog is written as an empty JSON array so that later loads find a file.
            if (!File.Exists(catalogPath))
            {
                SaveItems(catalogPath, Array.Empty<IndustrialLegendItem>());
                return Array.Empty<IndustrialLegendItem>();
            }

            using (var stream = File.OpenRead(catalogPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<IndustrialLegendItem>));
                // A JSON null or a non-list result is treated as an empty list.
                var items = serializer.ReadObject(stream) as List<IndustrialLegendItem> ?? new List<IndustrialLegendItem>();
                return _catalogService.NormalizeItems(items);
            }
        }

        /// <summary>
        /// NormalizeItems changes the passed items in place before writing, and File.Create
        /// replaces any existing file.
        /// </summary>
        public void SaveItems(string catalogPath, IList<IndustrialLegendItem> items)
        {
            EnsureDirectory(catalogPath);

            using (var stream = File.Create(catalogPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<IndustrialLegendItem>));
                serializer.WriteObject(stream, _catalogService.NormalizeItems(items));
            }
        }

        public IndustrialLegendDialogState LoadState(string statePath)
        {
            if (!File.Exists(statePath))
            {
                var state = _catalogService.CreateDefaultState();
                SaveState(statePath, state);
                return state;
            }

            using (var stream = File.OpenRead(statePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(IndustrialLegendDialogState));
                var state = serializer.ReadObject(stream) as IndustrialLegendDialogState;
                // A null read result falls back to the default state, and the loaded state is
                // repaired by NormalizeState before it is returned.
                return _catalogService.NormalizeState(state ?? _catalogService.CreateDefaultState());
            }
        }

        /// <summary>
        /// A null state is written as the default, and NormalizeState also alters the object passed
        /// in.
        /// </summary>
        public void SaveState(string statePath, IndustrialLegendDialogState state)
        {
            EnsureDirectory(statePath);

            using (var stream = File.Create(statePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(IndustrialLegendDialogState));
                serializer.WriteObject(stream, _catalogService.NormalizeState(state ?? _catalogService.CreateDefaultState()));
            }
        }

        /// <summary>
        /// GetDirectoryName yields an empty string for a bare file name, which is skipped.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private static void EnsureDirectory(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
