using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MiriDor;
using MiriDor.cores;
using MiriDor.models;
using Xunit;

namespace MiriDor.Tests
{
    // Node choice and counts (NodeManage), the process monitor's rules and group bookkeeping, and
    // the network filter's rules.
    public class ProxyTests
    {
        public ProxyTests()
        {
            NodeManage.GridList.Clear();
            NodeManage.DataList.Clear();
            ProcessMonitor.Clear();
            for (int i = 0; i < 3; i++)
            {
                NodeManage.DataList.Add(new NodeInfo { RowIndex = i, AllotId = 100 + i, NodeIpAddress = "10.0.0." + i, NodeSocks5Port = 1080 });
            }
        }

        private static ProcessInfo Process(int pId, string pName, int pParentId = 1)
        {
            return new ProcessInfo { Id = pId, Name = pName, ParentId = pParentId, CreateTime = pId };
        }

        [Fact]
        public void FindUseHandsOutFreeNodesInOrderUntilNoneIsLeft()
        {
            Assert.Equal(100, NodeManage.FindUse(true).AllotId);
            Assert.Equal(101, NodeManage.FindUse(false).AllotId);
            Assert.Equal(102, NodeManage.FindUse(true).AllotId);
            Assert.Null(NodeManage.FindUse(true));
            Assert.All(NodeManage.DataList, n => Assert.Equal(1, n.AllotCount));
        }

        [Fact]
        public void NodeCountFollowsTheRowsThatUseIt()
        {
            GridNodeInfo row = NodeManage.FindUse(true);
            NodeManage.GridList.Add(row);
            GridNodeInfo free = NodeManage.FindUse(false);

            // A switch moves the row to the new node, then recounts the old one.
            row.AllotId = free.AllotId;
            NodeManage.UpdateNodeAllotCount(100);
            Assert.Equal(0, NodeManage.DataList[0].AllotCount);
            Assert.False(NodeManage.DataList[0].RunState);
            Assert.Equal(100, NodeManage.FindUse(true).AllotId);

            NodeManage.GridList.Remove(row);
            NodeManage.UpdateNodeAllotCount(101);
            Assert.Equal(0, NodeManage.DataList[1].AllotCount);
        }

        [Fact]
        public void RulesProxyReleaseAndExcludeByName()
        {
            List<string> rules = new List<string> { "Game.exe", "f::launcher.exe", "jump::updater.exe" };
            List<string> excludes = new List<string> { "game.exe" };
            Assert.Equal(ProcessRule.Proxy, ProcessMonitor.MatchRule("GAME.EXE", rules, excludes, false));
            Assert.Equal(ProcessRule.Exclude, ProcessMonitor.MatchRule("game.exe", rules, excludes, true));
            Assert.Equal(ProcessRule.Release, ProcessMonitor.MatchRule("launcher.exe", rules, excludes, true));
            Assert.Equal(ProcessRule.Exclude, ProcessMonitor.MatchRule("updater.exe", rules, excludes, true));
            Assert.Equal(ProcessRule.None, ProcessMonitor.MatchRule("notepad.exe", rules, excludes, true));
        }

        [Fact]
        public void GlobalModeProxiesTheListedProcessesOnOneRow()
        {
            List<string> excludes = new List<string> { "updater.exe" };
            Assert.Equal(ProcessRule.Proxy, ProcessMonitor.MatchGlobalRule("notepad.exe", "*", excludes, true));
            Assert.Equal(ProcessRule.Exclude, ProcessMonitor.MatchGlobalRule("updater.exe", "*", excludes, true));
            Assert.Equal(ProcessRule.Proxy, ProcessMonitor.MatchGlobalRule("Chat.exe", "game.exe, chat.exe", excludes, true));
            Assert.Equal(ProcessRule.None, ProcessMonitor.MatchGlobalRule("notepad.exe", "game.exe, chat.exe", excludes, true));

            // Unrelated processes: the first takes a node, the next joins its group.
            System.Func<GridNodeInfo> findNode = () => NodeManage.FindUse(true);
            ProcessInfo first = Process(30, "notepad.exe"), second = Process(40, "chat.exe", 2);
            Assert.Equal(ProcessAddResult.NewGroup, ProcessMonitor.AddProcess(first, ProcessRule.Proxy, false, 1, findNode, true));
            Assert.Equal(ProcessAddResult.Joined, ProcessMonitor.AddProcess(second, ProcessRule.Proxy, false, 1, findNode, true));
            Assert.Same(first.NodeInfo, second.NodeInfo);
            Assert.Equal(2, first.NodeInfo.ProcessCount);
        }

        [Fact]
        public void GroupsTakeANodeGatherChildrenAndEndWithTheirLastProcess()
        {
            System.Func<GridNodeInfo> findNode = () => NodeManage.FindUse(true);
            ProcessInfo head = Process(10, "game.exe");
            Assert.Equal(ProcessAddResult.NewGroup, ProcessMonitor.AddProcess(head, ProcessRule.Proxy, true, 1, findNode));
            GridNodeInfo row = head.NodeInfo;
            Assert.Equal(head.GroupId, row.ProcessGroupId);

            ProcessInfo child = Process(11, "render.exe", 10);
            ProcessInfo freed = Process(12, "launcher.exe", 10);
            Assert.Equal(ProcessAddResult.Joined, ProcessMonitor.AddProcess(child, ProcessRule.None, true, 1, findNode));
            Assert.Equal(ProcessAddResult.Released, ProcessMonitor.AddProcess(freed, ProcessRule.Release, true, 1, findNode));
            Assert.Equal(ProcessAddResult.Ignored, ProcessMonitor.AddProcess(Process(13, "other.exe", 10), ProcessRule.None, false, 1, findNode));
            Assert.Equal(ProcessAddResult.LimitReached, ProcessMonitor.AddProcess(Process(20, "game.exe"), ProcessRule.Proxy, true, 1, findNode));
            Assert.Equal(3, row.ProcessCount);

            ProcessMonitor.UpdateProcessFlow(head.UniqueId, 100, 1000);
            ProcessMonitor.UpdateProcessFlow(child.UniqueId, 5, 50);
            long up = 0, down = 0;
            ProcessMonitor.GetNodeFlow(row.RowIndex, ref up, ref down);
            Assert.Equal(105, up);
            Assert.Equal(1050, down);
            Assert.Equal(new[] { 10, 11, 12 }, ProcessMonitor.GetNodeProcess(row.RowIndex).Select(p => p.Id));
            ProcessMonitor.RefreshProxyNodeCount();
            Assert.Equal(1, CoreGlobal.CurrentProxyNodeCount);

            Assert.False(ProcessMonitor.RemoveProcess(head.UniqueId).GroupEnded);
            Assert.False(ProcessMonitor.RemoveProcess(child.UniqueId).GroupEnded);
            ProcessRemoveResult last = ProcessMonitor.RemoveProcess(freed.UniqueId);
            Assert.True(last.GroupEnded);
            Assert.Same(row, last.Row);
            ProcessMonitor.RefreshProxyNodeCount();
            Assert.Equal(0, CoreGlobal.CurrentProxyNodeCount);
        }

        [Fact]
        public void FilterRulesGiveRangesAndHostMappings()
        {
            NetworkFilter.Add("0,1,10.*.*.*");
            List<NetworkFilterInfo> filters = (List<NetworkFilterInfo>)typeof(NetworkFilter).GetField("_list", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            NetworkFilterInfo range = filters.Last();
            Assert.Equal(CoreHelper.IPAddressToLong("10.0.0.0"), range.IpAddressMinV5);
            Assert.Equal(CoreHelper.IPAddressToLong("10.255.255.255"), range.IpAddressMaxV5);

            // Off Windows the hosts path is a plain file name in the working folder.
            string hosts = @"C:\WINDOWS\system32\drivers\etc\hosts";
            if (Path.DirectorySeparatorChar == '\\') return;
            File.WriteAllText(hosts, "# own\r\n127.0.0.1 localhost\r\n10.1.1.1 stale.test");
            try
            {
                NetworkFilter.ParseData("4,0,10.2.2.2,stale.test\n4,0,10.3.3.3,new.test");
                string[] lines = File.ReadAllLines(hosts).Select(l => l.TryReplaceSpace(" ")).ToArray();
                Assert.Equal(new[] { "# own", "127.0.0.1 localhost", "10.2.2.2 stale.test", "10.3.3.3 new.test" }, lines);
            }
            finally
            {
                File.SetAttributes(hosts, FileAttributes.Normal);
                File.Delete(hosts);
            }
        }
    }
}
