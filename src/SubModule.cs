/*
 * Connects the module to the game. When the module loads, it applies the assembly's Harmony
 * patches. When a campaign starts, it registers two campaign behaviors. A static queue lets
 * callers defer actions, and each application tick drains the queue and runs every queued action
 * once, in the order it was added.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using HarmonyLib;
using TaleWorlds.MountAndBlade;

namespace BetterPlayerKingdom
{
    public class SubModule : MBSubModuleBase
	{
		protected override void OnBeforeInitialModuleScreenSetAsRoot()
		{
			base.OnBeforeInitialModuleScreenSetAsRoot();		
		}

		protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
		{
			// Custom battles and other non-campaign games get no behaviors, so the casts below
			// only run for a campaign starter.
			if (!(game.GameType is Campaign)) return;

			((CampaignGameStarter)gameStarterObject).AddBehavior(new CustomKnightsBehavior());
            ((CampaignGameStarter)gameStarterObject).AddBehavior(new IndependentClansBehavior());
		}

        private static readonly List<Action> ActionsToExecuteNextTick = new List<Action>();

        public static void ExecuteActionOnNextTick(Action action)
        {
            // Null actions are dropped here so the tick loop never invokes null.
            if (action == null)
            {
                return;
            }
            ActionsToExecuteNextTick.Add(action);
        }

        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);

            // The list is emptied before the actions run, so an action queued by one of them waits
            // for the next tick and an action that throws does not run again.
            var actions = new List<Action>(ActionsToExecuteNextTick);
            ActionsToExecuteNextTick.Clear();
            foreach (var action in actions) action();
        }

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            new Harmony("BetterPlayerKingdom").PatchAll();
        }

    }
}
