/*
 * Provides the ZWCAD implementation of the host environment that the shared code runs against. It
 * creates one instance of each host service when constructed and exposes them as fixed properties.
 * Version and drawing details are read from the live application each time they are asked for.
 */
using System;
using Bribevo.Cad.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;

namespace Bribevo.Host.ZWCAD
{
    public sealed class ZwCadHostEnvironment : ICadHostEnvironment
    {
        public ZwCadHostEnvironment()
        {
            // Each service is created once and shared for the lifetime of this environment.
            CommandExecutor = new ZwCadCommandExecutor();
            MessageService = new ZwCadMessageService();
            LayerService = new ZwCadLayerService();
            SelectionService = new ZwCadSelectionService();
            DraftingService = new ZwCadDraftingService();
            InputService = new ZwCadInputService();
        }

        public HostCadPlatform Platform
        {
            get
            {
                return HostCadPlatform.Zwcad;
            }
        }

        public string HostVersion
        {
            get
            {
                // Falls back to the text "Unknown" when the host reports no version.
                if (Application.Version != null)
                {
                    return Application.Version.ToString();
                }

                return "Unknown";
            }
        }

        public string CurrentDrawingPath
        {
            get
            {
                // Returns an empty string rather than null when there is no active document or
                // database.
                return Application.DocumentManager.MdiActiveDocument?.Database?.Filename ?? string.Empty;
            }
        }

        public string CurrentDrawingName
        {
            get
            {
                return Application.DocumentManager.MdiActiveDocument?.Name ?? string.Empty;
            }
        }

        public ICadCommandExecutor CommandExecutor { get; }

        public ICadMessageService MessageService { get; }

        public ICadLayerService LayerService { get; }

        public ICadSelectionService SelectionService { get; }

        public ICadDraftingService DraftingService { get; }

        public ICadInputService InputService { get; }
    }
}
