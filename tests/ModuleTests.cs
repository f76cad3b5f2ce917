/*
 * Checks module loading, campaign start and the submodule's next-tick action queue through
 * GameHost. Loading must install eleven Harmony patches owned by BetterPlayerKingdom and one
 * submodule. A campaign start adds two behaviours and the royal guard menu options, while a
 * non-campaign game type adds no behaviours.
 */
using System;
using System.Linq;
using BetterPlayerKingdom;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// An empty game type, used to start a game that is not a campaign.
        /// </summary>
        private class CustomBattle : GameType
        {
        }

        [Fact]
        public void LoadingTheModulePatchesElevenGameMethods()
        {
            GameHost.LoadModule(Play.ModuleFolder);

            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("BetterPlayerKingdom")).ToList();
            Assert.Equal(11, patched.Count);
            Assert.Contains(patched, m => m.Name == "OnDeclarePeace");
            Assert.Contains(patched, m => m.Name == "ConsiderDefection");
            Assert.Single(GameHost.SubModules);
        }

        [Fact]
        public void CampaignStartAddsTheBehavioursAndTheRoyalGuardOptions()
        {
            Play.Start();

            Assert.Equal(new[] { "CustomKnightsBehavior", "IndependentClansBehavior" }, GameHost.GameStarter.CampaignBehaviors.Select(b => b.GetType().Name));
            Assert.Equal("Change Royal Guard Template and Promote Guards", Play.Option("town_keep").Text);
            Assert.Equal("Change Royal Guard Template and Promote Guards", Play.Option("castle").Text);

            GameHost.StartGame(new CustomBattle());

            Assert.Empty(GameHost.GameStarter.CampaignBehaviors);
        }

        [Fact]
        public void AnActionQueuedByAQueuedActionOrOneThatThrowsRunsOnce()
        {
            GameHost.LoadModule(Play.ModuleFolder);
            var runs = 0;
            // The inner action is queued while the outer one runs, so it waits for the following
            // tick instead of running in the same one.
            SubModule.ExecuteActionOnNextTick(() => SubModule.ExecuteActionOnNextTick(() => runs++));

            GameHost.Tick();
            Assert.Equal(0, runs);
            GameHost.Tick();
            Assert.Equal(1, runs);

            // The exception surfaces from Tick, and the following Tick runs without it, so the
            // failed action is not repeated.
            SubModule.ExecuteActionOnNextTick(() => throw new InvalidOperationException());
            Assert.Throws<InvalidOperationException>(() => GameHost.Tick());
            GameHost.Tick();
        }
    }
}
