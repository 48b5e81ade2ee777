/*
 * Declares one step that prepares the client's localized text resources.
 */
using Microsoft.Maui;
using ZentaNor.MileVio.Client.Resources.Texts;

namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface ILocalizationHelper
    {
        void IntializeResources();
    }
}
