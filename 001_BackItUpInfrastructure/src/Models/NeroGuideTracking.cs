/*
 * Holds a set of integer context codes (four operation levels, a screen and an error) plus two
 * message strings, and implements INeroGuideTracking with plain settable properties. An instance
 * can be built empty, from all eight values at once, or by CreateFrom, which copies every property
 * of another INeroGuideTracking into a new object, so later changes to the copy leave the source
 * unchanged.
 */
using BackItUp.Infrastructure.Interface;

namespace BackItUp.Infrastructure.Models
{
    public class NeroGuideTracking : INeroGuideTracking
    {
        public int ContextError { get; set; }
        public int ContextOperationLevelFour { get; set; }
        public int ContextOperationLevelOne { get; set; }
        public int ContextOperationLevelThree { get; set; }
        public int ContextOperationLevelTwo { get; set; }
        public int ContextScreen { get; set; }
        public string ErrorMessage { get; set; }
        public string ExtraMessage { get; set; }

        public NeroGuideTracking()
        {
            
        }

        /// <summary>
        /// Argument order is levels one to four, then screen, then error, with the extra message
        /// before the error message.
        /// </summary>
        public NeroGuideTracking(int level1, int level2, int level3, 
            int level4, int screen, int error, string extraMsg, string errorMsg)
        {
            ContextOperationLevelOne = level1;
            ContextOperationLevelTwo = level2;
            ContextOperationLevelThree = level3;
            ContextOperationLevelFour = level4;
            ContextScreen = screen;
            ContextError = error;
            ExtraMessage = extraMsg;
            ErrorMessage = errorMsg;
        }

        public static INeroGuideTracking CreateFrom(INeroGuideTracking iNeroGuideTracking)
        {
            // A null source is not an error: the caller gets a new object with zero codes and null
            // strings rather than null.
            if (iNeroGuideTracking == null)
            {
                return new NeroGuideTracking();
            }

            return new NeroGuideTracking()
            {
                ContextError = iNeroGuideTracking.ContextError,
                ContextOperationLevelFour = iNeroGuideTracking.ContextOperationLevelFour,
                ContextOperationLevelThree = iNeroGuideTracking.ContextOperationLevelThree,
                ContextOperationLevelTwo = iNeroGuideTracking.ContextOperationLevelTwo,
                ContextOperationLevelOne = iNeroGuideTracking.ContextOperationLevelOne,
                ContextScreen = iNeroGuideTracking.ContextScreen,
                ErrorMessage = iNeroGuideTracking.ErrorMessage,
                ExtraMessage = iNeroGuideTracking.ExtraMessage
            };
        }
    }
  
}
