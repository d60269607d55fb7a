/*
 * Tests for the license manager, guide tracking, store product properties and the view-model
 * base's change notification. The license test calls Init, then the queries, then Uninit. It
 * asserts a trial licence where the visibility and enable queries named here all report false. The
 * view-model test uses a small private subclass to reach the protected SetProperty and records
 * every PropertyChanged name it raises.
 */
using System.Collections.Generic;
using BackItUp.Infrastructure.Interface;
using BackItUp.Infrastructure.Models;
using BackItUp.Infrastructure.NeroAPIWrapper;
using FileExplorer.ViewModel;
using Nero.License;
using Xunit;

namespace BackItUp.Tests
{
    public class InfrastructureTests
    {
        [Fact]
        public void LicenseManagerStartsButRefusesEveryLicenceQuery()
        {
            var manager = NeroLicenseManager.Instance;
            // Init must report success before any query is trusted; Uninit at the end releases
            // what it set up.
            Assert.True(manager.Init());
            // Members that take a WPF Window are not run here (no WPF under Mono).
            Assert.True(manager.IsTrail());
            Assert.False(manager.IsVisibilityForODDUI());
            Assert.False(manager.IsVisibilityForOnlineStorageFeature());
            Assert.False(manager.IsEnabledForOnlineStorageFeature());
            Assert.False(manager.IsVisiableForWebDavFeature());
            Assert.False(manager.ActivateLicenseLimitation(LicenseLimitationId.LicenseLim_BIU_WebDAV));
            Assert.False(manager.IsLicenseWindowPopup);
            Assert.Equal("https://www.product-vendor.example", manager.NeroKnowhowUrl);
            manager.Uninit();
        }

        [Fact]
        public void GuideTrackingFromNothingIsEmpty()
        {
            // A null source still yields a usable object rather than null, with no error message
            // set.
            INeroGuideTracking empty = NeroGuideTracking.CreateFrom(null);
            Assert.NotNull(empty);
            Assert.Null(empty.ErrorMessage);
        }

        [Fact]
        public void StoreProductPropertiesComeFromTheAttributeInIdNameDescriptionOrder()
        {
            // The tuple holds id, name and description in that order, read from the enum member's
            // attribute.
            var properties = NeroProduct.BackItUp.GetNeroProductProperties();
            Assert.Equal("BackItUp", properties.Item1);
            Assert.Equal("BackItUp", properties.Item2);
            // The description in the tuple must match the separate description accessor and must
            // not be empty.
            Assert.Equal(properties.Item3, NeroProduct.BackItUp.GetNeroProductDescription());
            Assert.False(string.IsNullOrEmpty(properties.Item3));
        }

        /// <summary>
        /// Exists only to call the protected SetProperty with two property names.
        /// </summary>
        private class SampleViewModel : ViewModelBase
        {
            private string name;

            public bool SetName(string value)
            {
                // Returns whether the value changed and, on change, raises PropertyChanged once
                // per name in the order given.
                return SetProperty(ref name, value, "Name", "Title");
            }
        }

        [Fact]
        public void SetPropertyNotifiesEachNameOnlyOnChange()
        {
            var viewModel = new SampleViewModel();
            var changed = new List<string>();
            viewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.True(viewModel.SetName("a"));
            // Both names arrive in the order passed, "Name" then "Title".
            Assert.Equal(new[] { "Name", "Title" }, changed);
            changed.Clear();
            // Setting the same value again returns false and raises no event.
            Assert.False(viewModel.SetName("a"));
            Assert.Empty(changed);
        }
    }
}
