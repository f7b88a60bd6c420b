/*
 * Names six render request routes, whose implicit values run from 0 to 5.
 */
namespace Bribevo.Core.SmartRender
{
    internal enum SmartRenderRouteKind
    {
        OpenAiImageGenerate,
        OpenAiImageGenerateAsync,
        GeminiNative,
        GeminiChatCompatible,
        OpenAiImageEdit,
        OpenAiChatCompletions
    }
}
