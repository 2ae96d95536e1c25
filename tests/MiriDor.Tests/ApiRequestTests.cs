using System;
using System.Collections.Generic;
using System.Linq;
using MiriDor;
using MiriDor.cores;
using MiriDor.models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriDor.Tests
{
    // Runs APIRequest against the API stand-in that tests/run.sh starts (MIRIDOR_API_ADDRESS).
    public class ApiRequestTests
    {
        public ApiRequestTests()
        {
            CoreConfig.ApiServerAddress = Environment.GetEnvironmentVariable("MIRIDOR_API_ADDRESS") ?? "http://127.0.0.1:18121";
        }

        private static LoginInfoV1 SignIn(string pPassword = "demo123456")
        {
            CoreConfig.username = "demo_user";
            CoreConfig.password = pPassword;
            APIResponseData response = APIRequest.Login();
            Assert.Equal(0, response.result);
            LoginInfoV1 info = CoreHelper.JsonToObject<LoginInfoV1>(response.data);
            CoreConfig.userIdentityToken = info.Token;
            CoreConfig.userIdentitySessionId = info.SessionId;
            CoreConfig.userDeviceId = info.DeviceId;
            return info;
        }

        private static List<DeviceInfoV1> Devices()
        {
            APIResponseData response = APIRequest.GetDevices();
            Assert.Equal(0, response.result);
            return CoreHelper.JsonToObject<List<DeviceInfoV1>>(response.data);
        }

        [Fact]
        public void SignInWithGoodPasswordGivesSessionWithoutLicence()
        {
            LoginInfoV1 info = SignIn();
            Assert.False(string.IsNullOrEmpty(info.Token));
            Assert.False(string.IsNullOrEmpty(info.DeviceSign));
            Assert.True(info.DeviceId > 0);
            Assert.Equal(0, info.EmpowerId);
            Assert.Contains("game.exe", CoreHelper.ProcessRuleParse(info.ProcessRules));
        }

        [Fact]
        public void RememberedPasswordHashSignsInLikeTheTypedOne()
        {
            SignIn(CoreHelper.MD5("demo123456", true));
        }

        [Fact]
        public void SignInWithWrongPasswordFails()
        {
            CoreConfig.username = "demo_user";
            CoreConfig.password = "wrong-password";
            Assert.Equal(APIResultStatus.UserSigninFail, APIRequest.Login().result);
        }

        [Fact]
        public void LicencesAreRefused()
        {
            SignIn();
            APIResponseData list = APIRequest.GetEmpowers();
            Assert.Equal(0, list.result);
            Assert.Empty(CoreHelper.JsonToObject<List<EmpowerInfoV1>>(list.data));

            APIResponseData allot = APIRequest.AllotEmpower(CoreConfig.userDeviceId, 1);
            Assert.NotEqual(0, allot.data.TryToJsonForModel<AllotEmpower>().MessageCode);
            Assert.NotEqual(0, APIRequest.GetNodes().result);
        }

        [Fact]
        public void DevicesAreListedRenamedAndRemoved()
        {
            long other = SignIn().DeviceId;
            long current = SignIn().DeviceId;
            Assert.Contains(Devices(), d => d.Id == other);

            Assert.Equal(0, APIRequest.SaveDeviceRemark("office-pc").result);
            Assert.Equal("office-pc", Devices().Single(d => d.Id == current).DeviceRemark);
            Assert.Equal(0, APIRequest.SaveDeviceRemark("R&D=1+1 办公室").result);
            Assert.Equal("R&D=1+1 办公室", Devices().Single(d => d.Id == current).DeviceRemark);

            Assert.Equal(0, APIRequest.RemoveDevice(other).result);
            Assert.DoesNotContain(Devices(), d => d.Id == other);
        }

        [Fact]
        public void LineRegionsAreParsed()
        {
            SignIn();
            APIResponseData response = APIRequest.GetLineRegions();
            Assert.Equal(0, response.result);
            List<LineRegionInfo> regions = CoreHelper.JsonToObject<List<LineRegionInfo>>(response.data);
            Assert.NotEmpty(regions);
            Assert.All(regions, r => Assert.False(string.IsNullOrEmpty(r.RegionNumber)));
        }

        [Fact]
        public void ProjectIsFoundAndSaved()
        {
            SignIn();
            List<ItemInfoV1> items = CoreHelper.JsonToObject<List<ItemInfoV1>>(APIRequest.ItemQuery("").data);
            ItemInfoV1 item = items.First();
            List<ItemInfoV1> found = CoreHelper.JsonToObject<List<ItemInfoV1>>(APIRequest.ItemQuery(item.ItemName).data);
            Assert.Contains(found, f => f.ItemNumber == item.ItemNumber);

            SaveItemProcess saved = APIRequest.SaveItemProcessConfig("item", item.ItemNumber, "").data.TryToJsonForModel<SaveItemProcess>();
            Assert.Equal(0, saved.MessageCode);
            Assert.Equal(item.ItemProcessList, saved.ProcessList);

            saved = APIRequest.SaveItemProcessConfig("custom", "", "a.exe,f::b.exe").data.TryToJsonForModel<SaveItemProcess>();
            Assert.Equal(new List<string> { "a.exe", "f::b.exe" }, CoreHelper.ProcessRuleParse(saved.ProcessList, false));
        }

        [Fact]
        public void KeepAliveNeedsAKnownToken()
        {
            LoginInfoV1 info = SignIn();
            APIResponseData response = APIRequest.KeepAlive();
            Assert.Equal(0, response.result);
            Assert.Equal(info.Token, CoreHelper.JsonToObject<KeepAliveInfo>(response.data).Token);

            CoreConfig.userIdentityToken = "unknown-token";
            Assert.Equal(APIResultStatus.IdentityFail, APIRequest.KeepAlive().result);
        }
    }
}
