/*
 * Sets the culture of the text resources from the language stored in settings, so later resource
 * lookups return strings in that language.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Common;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ZentaNor.MileVio.Client.Common
{
    public class LocalizationHelper : ILocalizationHelper
    {
        private readonly ISettingsManager settingsManager;

        public LocalizationHelper([NotNull] ISettingsManager settingsManager)
        {
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        }

        public void IntializeResources()
        {
            // An unknown culture name makes the CultureInfo constructor throw
            // CultureNotFoundException.
            Resources.Texts.Resources.Culture = new CultureInfo(settingsManager.GetLanguage());
        }
    }
}
