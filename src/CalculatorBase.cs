/*
 * Provides a base for calculators that watch subjects through an observer and for building and
 * parsing channel selector strings. The constructor registers the observer on the system of units
 * and on the PreventUpdate subject, and sends every change to the derived class's abstract
 * handler. Dispose detaches that handler. The static helpers build names like "Img.2-Ch.003" and
 * read the zero-based image and channel indices back out of them.
 */
using System;
using CommonDataStructures;
using SoftwarePatterns;
using System.Linq;
using LMSDataContainerWrapper;

namespace Quantification
{
    public abstract class CalculatorBase : IDisposable
    {
        #region Members

        /// <summary>
        /// Separates a label from its one-based number, as in "Ch.003"; GetIndexFromSelectorValue
        /// splits on it.
        /// </summary>
        static readonly char ValueSeparator = '.';
        /// <summary>
        /// Separates the image part from the channel part, as in "Img.2-Ch.003".
        /// </summary>
        static readonly char ImageChannelSeparator = '-';

        /// <summary>
        /// No "Img" prefix is built for this index, and GetImageFromSelectorValue returns it when a
        /// value has no image part.
        /// </summary>
        public const int InvalidMultiImageIndex = -1;

        protected CalculatorSourceData m_ResourceInfoData;
        protected IObserver m_Observer;

        protected bool _SupportsMultiImageCalculation = false;

        #endregion 

        #region Constructor

        /// <summary>
        /// Multi-image support stays on only if it is requested and the viewer supplies all three
        /// per-image collections. PreventUpdate is assigned last because its setter registers the
        /// subject only once m_Observer exists.
        /// </summary>
        public CalculatorBase(CalculatorSourceData resourceInfoData, ITSubjectEntryReadOnly<bool> preventUpdateEntry, bool supportsMultiImageCalculation = false )
        {
            m_ResourceInfoData = resourceInfoData;

            _SupportsMultiImageCalculation = supportsMultiImageCalculation;
            _SupportsMultiImageCalculation &= m_ResourceInfoData.ViewerAllInputElementIDs != null;
            _SupportsMultiImageCalculation &= m_ResourceInfoData.ViewerAllCurrentImages != null;
            _SupportsMultiImageCalculation &= m_ResourceInfoData.ViewerAllDimPositions != null;
            
            m_Observer = SubjectManager.CreateObserver(this.GetType().ToString());
            m_Observer.UpdateEvent += new ObserverUpdateHandler(this.m_Observer_UpdateEvent);

            m_Observer.Register(resourceInfoData.SystemOfUnits);

            PreventUpdate = preventUpdateEntry;
        }
        
        #endregion 
    
        #region Methods

        ITSubjectEntryReadOnly<bool> m_PreventUpdate = null;
        /// <summary>
        /// When the value of the subject is true the typed result entries won't be updated.
        /// </summary>
        public ITSubjectEntryReadOnly<bool> PreventUpdate
        {
            get
            {
                return m_PreventUpdate;
            }
            set
            {
                // The previous subject is unregistered before it is replaced; assigning null
                // leaves nothing registered.
                if (m_Observer != null && m_PreventUpdate != null)
                {
                    this.m_Observer.UnRegister(m_PreventUpdate);
                }
                this.m_PreventUpdate = value;
                if (m_Observer != null && m_PreventUpdate != null)
                {
                    this.m_Observer.Register(m_PreventUpdate);
                }
            }
        }

        /// <summary>
        /// Event destination for changes in subjects.
        /// </summary>
        /// <param name="source">Object that raises the event.</param>
        /// <param name="e">Arguments for the event that is passed to the receiver of the event.</param>
        protected abstract void m_Observer_UpdateEvent(object source, EventArgs e);

        public virtual void Dispose()
        {
            // Nulling the observer makes a second Dispose call do nothing.
            if (m_Observer != null)
            {
                this.m_Observer.UpdateEvent -= new ObserverUpdateHandler(this.m_Observer_UpdateEvent);
                m_Observer.Dispose();
                m_Observer = null;
            }
        }


        public static string CreateChannelSelectorValue(int index)
        {
            return ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString("ChartName_Channel")
                + ValueSeparator + (index + 1).ToString("D3");
        }
        
        /// <summary>
        /// The localized long form is used only when there is no prefix and the short form is not
        /// asked for. Otherwise the name is the prefix plus "Ch." and a three-digit one-based
        /// number, so prefix "Img.2-" and index 2 give "Img.2-Ch.003".
        /// </summary>
        public static string CreateChannelSelectorValue(string preFix, int index, bool shortChannelDesc = false)
        {
            if (!shortChannelDesc && string.IsNullOrEmpty(preFix))
                return CreateChannelSelectorValue(index);
            return preFix + "Ch" + ValueSeparator + (index + 1).ToString("D3");
        }

        /// <summary>
        /// For multiImageIndex 1 and channelIndex 2 this builds "Img.2-Ch.003"; an index of
        /// InvalidMultiImageIndex or less adds no image part.
        /// </summary>
        public static string CreateChannelSelectorValue(int multiImageIndex, int channelIndex, bool shortChannelDesc = false)
        {
            string imagePrefix = "";
            if (multiImageIndex > InvalidMultiImageIndex)
                imagePrefix = "Img" + ValueSeparator + (multiImageIndex + 1).ToString() + ImageChannelSeparator;
            
            return CreateChannelSelectorValue(imagePrefix, channelIndex, shortChannelDesc);
        }

        /// <summary>
        /// Reads the number after the first '.' and makes it zero-based, so "Ch.003" gives 2; a
        /// string without '.' gives 0.
        /// </summary>
        private static uint GetIndexFromSelectorValue(string s)
        {
            uint retVal = 0;
            string[] split = s.Split(new char[] { ValueSeparator });
            if (split.Length > 1)
            {
                uint.TryParse(split[1], out retVal);
                //user index starts with 1, program with 0
                --retVal;
            }
            return retVal;
        }

        /// <summary>
        /// The channel part is the last '-' segment, so "Img.2-Ch.003" gives 2.
        /// </summary>
        public static uint GetChannelFromSelectorValue(string s)
        {
            string[] a = s.Split(new char[] { ImageChannelSeparator });
            if (a.Length > 0)
                return GetIndexFromSelectorValue(a.Last());
            return 0;
        }

        /// <summary>
        /// Only a value containing '-' has an image part: "Img.2-Ch.003" gives 1, while "Ch.003"
        /// gives InvalidMultiImageIndex.
        /// </summary>
        public static int GetImageFromSelectorValue(string s)
        {
            string[] a = s.Split(new char[] { ImageChannelSeparator });
            if (a.Length > 1)
                return (int)GetIndexFromSelectorValue(a.First());
            return InvalidMultiImageIndex;
        }
        #endregion
    }
}
