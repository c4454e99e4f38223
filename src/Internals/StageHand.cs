/*
 * Holds the four render options in a StageSettings object and raises OnOptionsChange whenever one
 * is changed through its properties. The event arguments tell listeners whether a forced refresh
 * or an unselected-option change is involved. While CurrentlyOpeningDialog is set to true, each
 * property setter ignores the new value entirely, storing nothing and raising nothing.
 * OptionsChangedEventArgs carries the two flags, StageSettings is the XML-serialisable container,
 * and the two static helpers map option values to localised display text.
 */
using System;
using System.Configuration;
using FrameAnalyzer.Localization.Resources;

namespace Framealyzer.Internals
{
    /// <summary>
    /// Class responsible for handling any post-processing changes made to the render parameters.
    /// Can be reset so it doesn't invoke any OnOptionChange delegate until the reset is cleared.
    /// </summary>
    public class StageHand
    {
        public event OptionsChangedHandler OnOptionsChange;

        private bool m_bOnOpenDialog;
        /// <summary>
        /// Public field: writing to Settings or its members directly bypasses both the dialog gate
        /// and OnOptionsChange.
        /// </summary>
        public StageSettings Settings;

        public StageHand()
        {
            Settings = new StageSettings();
            Settings.SelectedOption = SelectedErgOption.Highlighted;
            Settings.UnselectedOption = UnselectedErgOption.Normal;
            Settings.ScrubMode = false;
            Settings.ClearFirst = false;
        }
        public StageHand(SelectedErgOption selectedOption, UnselectedErgOption unselectedOption, bool bScrubMode, bool bClearFirst)
        {
            Settings = new StageSettings();
            Settings.SelectedOption = selectedOption;
            Settings.UnselectedOption = unselectedOption;
            Settings.ScrubMode = bScrubMode;
            Settings.ClearFirst = bClearFirst;
        }
        /// <summary>
        /// Copies the four values into a fresh StageSettings, so later changes to either instance
        /// do not affect the other.
        /// </summary>
        public StageHand(StageHand settings)
        {
            Settings = new StageSettings();
            Settings.SelectedOption = settings.Settings.SelectedOption;
            Settings.UnselectedOption = settings.Settings.UnselectedOption;
            Settings.ScrubMode = settings.Settings.ScrubMode;
            Settings.ClearFirst = settings.Settings.ClearFirst;
        }


        public SelectedErgOption SelectedOption
        {
            get { return Settings.SelectedOption; }
            set
            {
                // When the gate is set the value is dropped, not deferred; it is not applied later
                // when the gate is cleared.
                if (!m_bOnOpenDialog)
                {
                    Settings.SelectedOption = value;
                    // Null when nobody has subscribed; in that case the value is stored without
                    // notification.
                    if (OnOptionsChange != null)
                        OnOptionsChange(this, new OptionsChangedEventArgs());
                }
            }
        }

        public UnselectedErgOption UnselectedOption
        {
            get { return Settings.UnselectedOption; }
            set
            {
                if (!m_bOnOpenDialog)
                {
                    Settings.UnselectedOption = value;
                    // Unselected-option changes report UnselectedChanged true and ForceRefresh
                    // false; ScrubMode sends the same flags.
                    if (OnOptionsChange != null)
                        OnOptionsChange(this, new OptionsChangedEventArgs(false, true));
                }
            }
        }

        public bool ScrubMode
        {
            get { return Settings.ScrubMode; }
            set
            {
                if (!m_bOnOpenDialog)
                {
                    Settings.ScrubMode = value;
                    if (OnOptionsChange != null)
                        OnOptionsChange(this, new OptionsChangedEventArgs(false, true));
                }
            }
        }

        public bool ClearFirst
        {
            get { return Settings.ClearFirst; }
            set
            {
                if (!m_bOnOpenDialog)
                {
                    Settings.ClearFirst = value;
                    // ClearFirst is the only option that asks listeners for a forced refresh;
                    // SelectedOption sends both flags false.
                    if (OnOptionsChange != null)
                        OnOptionsChange(this, new OptionsChangedEventArgs(true, false));
                }
            }
        }

        /// <summary>
        /// Write-only switch for the gate checked by every setter above; its current state cannot
        /// be read back.
        /// </summary>
        public bool CurrentlyOpeningDialog
        {
            set { m_bOnOpenDialog = value; }
        }


        /// <summary>
        /// Returns localised text for each listed value; any other value, e.g. one cast from an
        /// out-of-range integer, yields the fixed fallback literal instead of throwing.
        /// </summary>
        public static string SelectedErgOptionText(SelectedErgOption option)
        {
            switch (option)
            {
                case SelectedErgOption.Normal:
                    return LocalizationStrings.Visualization_Normal;
                case SelectedErgOption.Highlighted:
                    return LocalizationStrings.Visualization_Highlighted;
                case SelectedErgOption.Wireframe:
                    return LocalizationStrings.Visualization_Wireframe;
                case SelectedErgOption.HighlightedWireframe:
                    return LocalizationStrings.Visualization_HighlightedWireframe;
                default:
                    return "Error 404";
            }
        }
        public static string UnselectedErgOptionText(UnselectedErgOption option)
        {
            switch (option)
            {
                case UnselectedErgOption.Normal:
                    return LocalizationStrings.Visualization_Normal;
                case UnselectedErgOption.Hidden:
                    return LocalizationStrings.Visualization_Hidden;
                case UnselectedErgOption.Wireframe:
                    return LocalizationStrings.Visualization_Wireframe;
                default:
                    return "Error 404";
            }
        }

    }

    /// <summary>
    /// Both flags are fixed at construction and exposed read-only; the parameterless form leaves
    /// both false.
    /// </summary>
    public class OptionsChangedEventArgs : EventArgs
    {
        private bool m_bForceRefresh;
        private bool m_bUnselectedChanged; //whether the erg_unselected variable changed

        public OptionsChangedEventArgs()
        {
            m_bForceRefresh = false;
            m_bUnselectedChanged = false;
        }

        public OptionsChangedEventArgs(bool bForceRefresh, bool bUnselectedChanged)
        {
            m_bForceRefresh = bForceRefresh;
            m_bUnselectedChanged = bUnselectedChanged;
        }

        public bool ForceRefresh
        {
            get { return m_bForceRefresh; }
        }

        public bool UnselectedChanged
        {
            get { return m_bUnselectedChanged; }
        }
    }

    /// <summary>
    /// The Render options. Isolate as a class in order to serialize to XMl using .NET.
    /// </summary>
    /// 
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class StageSettings
    {
        /// <summary>
        /// Without initialisers these fields take their type defaults when created or deserialised,
        /// while SelectedOption starts as Highlighted.
        /// </summary>
        public UnselectedErgOption UnselectedOption;
        public bool ScrubMode;
        public bool ClearFirst;
        public SelectedErgOption SelectedOption = SelectedErgOption.Highlighted;
    }
}
