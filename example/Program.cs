// Does the game's part: loads the module from its folder, starts a campaign, shows the town keep
// menu in one of the player's towns and lets 100 days pass.
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

GameHost.LoadModule(AppContext.BaseDirectory);
GameHost.StartCampaign();
Settlement.CurrentSettlement = Hero.MainHero.Clan.Settlements.First(s => s.IsTown);

Console.WriteLine($"Town keep of {Settlement.CurrentSettlement.Name}:");
foreach (var option in Campaign.Current.GetGameMenuOptions("town_keep"))
{
    var menuArgs = new MenuCallbackArgs();
    if (option.GetConditionsHold(menuArgs))
    {
        Console.WriteLine($"  {option.Text} (enabled: {menuArgs.IsEnabled}{(menuArgs.Tooltip == null ? "" : ", " + menuArgs.Tooltip)})");
    }
}

for (var day = 0; day < 100; day++)
{
    GameHost.PassDay();
    GameHost.Tick();
}

Console.WriteLine("After 100 days:");
foreach (var message in InformationManager.QuickInformation.Concat(InformationManager.Messages))
{
    Console.WriteLine("  " + message);
}
