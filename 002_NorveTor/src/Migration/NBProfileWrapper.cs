/*
 * Copies the user name and password out of an engine profile COM object into plain .NET
 * properties, so later code can read them without COM calls.
 */
using NBEngineLib;

namespace NorveTor.Migration
{
    public class NBProfileWrapper
    {
        #region Constructor
        public NBProfileWrapper()
        {

        }

        public NBProfileWrapper(INBProfile iNBProfile)
        {
            if (null == iNBProfile)
            {
                throw new System.ArgumentNullException("Can't input a null parameter of class PathItemWrapper constructor.");
            }

            UserName = iNBProfile.GetProperty(NB_PROFILE_PROPERTY_TYPE.NB_PROFILE_PROPERTY_USERNAME) as string;
            // The hard cast throws if the password property is not a string. The user name uses as
            // instead and becomes null in that case.
            Password = (string)iNBProfile.GetProperty(NB_PROFILE_PROPERTY_TYPE.NB_PROFILE_PROPERTY_PASSWORD);
        }
        #endregion

        #region Properities
        public string UserName
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }
        #endregion

    }
}
