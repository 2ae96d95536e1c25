using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using MiriDor;
using MiriDor.cores;
using MiriDor.models;
using Xunit;

namespace MiriDor.Tests
{
    public class CoreHelperTests
    {
        [Fact]
        public void TryFormatFillsMissingArgumentsWithNothing()
        {
            Assert.Equal("检测到节点IP[1.2.3.4]网络正常 > ", ClassExtend.TryFormat("检测到节点IP[{0}]网络正常 > {1}", "1.2.3.4"));
            Assert.Equal("a{b", "a{b".TryFormat(1));
        }

        [Fact]
        public void FlowFormatScalesUnits()
        {
            Assert.Equal("0B", CoreHelper.FlowFormat(0));
            Assert.Equal("512B", CoreHelper.FlowFormat(512));
            Assert.Equal("1.5KB", CoreHelper.FlowFormat(1536));
            Assert.Equal("2MB", CoreHelper.FlowFormat(2L * 1024 * 1024));
            Assert.Equal("3.25GB", CoreHelper.FlowFormat((long)(3.25 * 1024 * 1024 * 1024)));
        }

        [Fact]
        public void ExpireConvertTellsTimeLeft()
        {
            APIRequest.ServerTimeDiff = 0;
            Assert.Equal("已过期", CoreHelper.ExpireConvert(DateTime.Now.AddMinutes(-1)));
            Assert.Equal("剩余2天3小时", CoreHelper.ExpireConvert(DateTime.Now.AddDays(2).AddHours(3).AddMinutes(1)));
            Assert.Equal("剩余4小时5分钟", CoreHelper.ExpireConvert(DateTime.Now.AddHours(4).AddMinutes(5).AddSeconds(30)));
            Assert.Equal("剩余7分钟", CoreHelper.ExpireConvert(DateTime.Now.AddMinutes(7).AddSeconds(30)));
        }

        [Fact]
        public void LineTypeShowNamesNationalAndRegionLines()
        {
            Assert.Equal("全国电信动态混拨", CoreHelper.ParseLineTypeShow(new LineConfigInfo { Type = 2 }));
            LineConfigInfo region = new LineConfigInfo { Type = 11, ProvinceName = "广东", City = "all", Region = "all" };
            Assert.Equal("地区混拨[广东-全省混拨]", CoreHelper.ParseLineTypeShow(region));
            region.City = "440100";
            region.CityName = "广州";
            Assert.Equal("地区混拨[广东-广州-全市混拨]", CoreHelper.ParseLineTypeShow(region));
            region.Region = "gz-dx";
            region.RegionName = "电信";
            Assert.Equal("地区混拨[广东-广州-电信]", CoreHelper.ParseLineTypeShow(region));
            Assert.Equal("-", CoreHelper.ParseLineTypeShow(new LineConfigInfo { Type = 0 }));
        }

        [Fact]
        public void EmpowerRowsShowStateFromTheirValues()
        {
            EmpowerInfoV1 waiting = new EmpowerInfoV1 { State = 0, Expire = DateTime.Now.AddDays(-3), WindowLimit = 5, IsCurrentDevice = 1 };
            CoreHelper.ParseEmpowerData(ref waiting);
            Assert.Equal("待开通", waiting.StateShow);
            Assert.Equal("5个窗口", waiting.WindowLimitShow);
            Assert.Equal("本机", waiting.IsCurrentDeviceShow);

            EmpowerInfoV1 expired = new EmpowerInfoV1 { State = 1, Expire = DateTime.Now.AddDays(-1) };
            CoreHelper.ParseEmpowerData(ref expired);
            Assert.Equal("已过期", expired.StateShow);
            Assert.Equal("", expired.IsCurrentDeviceShow);

            EmpowerInfoV1 activated = new EmpowerInfoV1 { State = 1, Expire = DateTime.Now.AddDays(1) };
            CoreHelper.ParseEmpowerData(ref activated);
            Assert.Equal("已开通", activated.StateShow);
        }

        [Fact]
        public void IPv4ConversionsUseNetworkAndHostOrder()
        {
            Assert.Equal(0x04030201, CoreHelper.inet_addr("1.2.3.4"));
            Assert.Equal(0x01020304L, CoreHelper.IPAddressToLong("1.2.3.4"));
            Assert.Equal(0xC0A80AFFL, CoreHelper.IPAddressToLong("192.168.10.255"));
            Assert.True(CoreHelper.IPAddressToLong("10.0.0.0") < CoreHelper.IPAddressToLong("10.0.0.255"));
            Assert.Equal(-1, CoreHelper.inet_addr("1.2.3"));
            Assert.Equal(-1L, CoreHelper.IPAddressToLong("1.2.3.256"));
        }

        [Fact]
        public void ProcessRulesAreSplitTrimmedAndDeduplicated()
        {
            Assert.Equal(new List<string> { "game.exe", "f::launcher.exe", "jump::upd.exe" },
                CoreHelper.ProcessRuleParse(" Game.exe, f::Launcher.exe,,jump::upd.exe,game.exe"));
            Assert.Equal(new List<string> { "Game.exe" }, CoreHelper.ProcessRuleParse("Game.exe", false));
            Assert.Empty(CoreHelper.ProcessRuleParse(null));
        }

        [Fact]
        public void MD5KeepsAnAlreadyHashedValue()
        {
            string hash = CoreHelper.MD5("demo123456");
            Assert.Equal(32, hash.Length);
            Assert.Equal(hash, hash.MD5(true));
            Assert.NotEqual(hash, CoreHelper.MD5(hash, false));
        }

        [Fact]
        public void CompressedImageKeepsTheRequestedQuality()
        {
            string folder = Path.Combine(Path.GetTempPath(), "miridor-compress");
            Directory.CreateDirectory(folder);
            string source = Path.Combine(folder, "photo");
            using (Bitmap bitmap = new Bitmap(200, 200))
            {
                for (int x = 0; x < 200; x++)
                    for (int y = 0; y < 200; y++) bitmap.SetPixel(x, y, Color.FromArgb(x, y, (x * y) % 256));
                bitmap.Save(source, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

            // The source has no extension and another reader holds it open.
            using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.True(CoreImageCompress.CompressionImage(source, folder, 5, "low"));
                Assert.True(CoreImageCompress.CompressionImage(source, folder, 95, "high"));
            }
            // The source was saved at the encoder's default quality, which lies between the two.
            long low = new FileInfo(Path.Combine(folder, "photo_low")).Length, high = new FileInfo(Path.Combine(folder, "photo_high")).Length;
            Assert.InRange(new FileInfo(source).Length, low + 1, high - 1);
        }

        [Fact]
        public void CheckSocks5AcceptsOnlyTheRightPassword()
        {
            string[] socks = (Environment.GetEnvironmentVariable("MIRIDOR_SOCKS5") ?? "127.0.0.1:18180:tester:secret123").Split(':');
            int port = Convert.ToInt32(socks[1]);
            Assert.True(CoreHelper.CheckSocks5(socks[0], port, socks[2], socks[3]));
            Assert.False(CoreHelper.CheckSocks5(socks[0], port, socks[2], "wrong-password"));
        }
    }
}
