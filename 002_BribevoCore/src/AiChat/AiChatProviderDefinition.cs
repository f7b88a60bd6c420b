/*
 * Immutable description of one chat provider, set once through the constructor and read through
 * get-only properties. Three parameters land under different property names: isCustomProvider
 * becomes AllowCustomEndpoint, suggestedModels becomes Models and description becomes Hint.
 */
using System;
using System.Collections.Generic;

namespace Bribevo.Core.AiChat
{
    internal sealed class AiChatProviderDefinition
    {
        public AiChatProviderDefinition(
            string key,
            string displayName,
            string defaultEndpoint,
            string defaultModel,
            bool supportsImages,
            bool isCustomProvider,
            IReadOnlyList<string> suggestedModels,
            string description)
        {
            Key = key;
            DisplayName = displayName;
            DefaultEndpoint = defaultEndpoint;
            DefaultModel = defaultModel;
            SupportsImages = supportsImages;
            AllowCustomEndpoint = isCustomProvider;
            // A null model list is replaced by an empty array, so Models is never null and callers
            // can enumerate it without checking.
            Models = suggestedModels ?? Array.Empty<string>();
            Hint = description;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string DefaultEndpoint { get; }
        public string DefaultModel { get; }
        public bool SupportsImages { get; }
        public bool AllowCustomEndpoint { get; }
        public IReadOnlyList<string> Models { get; }
        public string Hint { get; }

        /// <summary>
        /// Returns the display name, so a provider placed directly in a list or combo box shows
        /// that name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
