// Stand-in for the host game's API: the party screen's logic, state and manager.
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem
{
    public enum PartyScreenMode
    {
        Normal,
        TroopsManage
    }

    public delegate bool PartyPresentationDoneButtonDelegate(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster, TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, FlattenedTroopRoster takenPrisonerRoster, FlattenedTroopRoster releasedPrisonerRoster, bool isForced, List<MobileParty> leftParties, List<MobileParty> rightParties);

    public class PartyScreenData
    {
        public int PartyGoldChangeAmount { get; set; }
    }

    /// <summary>
    /// The left side is the rosters given to Initialize, the right side the owner party's. The host
    /// moves troops between them; Done hands the rosters to the done delegate.
    /// </summary>
    public class PartyScreenLogic
    {
        public enum TransferState
        {
            NotTransferable,
            Transferable
        }

        public enum TroopType
        {
            Member,
            Prisoner
        }

        public enum PartyRosterSide : byte
        {
            Left,
            Right
        }

        public class PartyCommand
        {
            public PartyCommand(CharacterObject character, int count, PartyRosterSide rosterSide, TroopType type)
            {
                Character = character;
                TotalNumber = count;
                RosterSide = rosterSide;
                Type = type;
            }

            public CharacterObject Character { get; }

            public int TotalNumber { get; }

            public PartyRosterSide RosterSide { get; }

            public TroopType Type { get; }
        }

        public delegate bool TroopTransferableDelegate(CharacterObject character, TroopType type, PartyRosterSide side, PartyBase leftOwnerParty);

        public delegate void PresentationUpdate(PartyCommand command);

        private PartyPresentationDoneButtonDelegate _doneHandler;
        private TroopTransferableDelegate _troopTransferableDelegate;
        private TransferState _memberTransferState;
        private TransferState _prisonerTransferState;

        public event PresentationUpdate Update;

        public PartyScreenData CurrentData { get; } = new PartyScreenData();

        public TroopRoster LeftMemberRoster { get; private set; }

        public TroopRoster LeftPrisonerRoster { get; private set; }

        public TroopRoster RightMemberRoster { get; private set; }

        public TroopRoster RightPrisonerRoster { get; private set; }

        public void Initialize(TroopRoster leftMemberRoster, TroopRoster leftPrisonerRoster, MobileParty ownerParty, bool isDismissMode, TextObject leftPartyName, int leftPartySizeLimit, PartyPresentationDoneButtonDelegate presentationDoneButtonDelegate, TextObject header, bool isTroopUpgradesDisabled = false, bool showProgressBar = false)
        {
            LeftMemberRoster = leftMemberRoster;
            LeftPrisonerRoster = leftPrisonerRoster;
            RightMemberRoster = ownerParty.MemberRoster;
            RightPrisonerRoster = ownerParty.PrisonRoster;
            _doneHandler = presentationDoneButtonDelegate;
        }

        /// <summary>
        /// The accompanying state is dropped here, so only the member and prisoner states gate
        /// moves. The game keeps it to govern moving accompanying heroes.
        /// </summary>
        public void InitializeTrade(TransferState memberTransferState, TransferState prisonerTransferState, TransferState accompanyingTransferState)
        {
            _memberTransferState = memberTransferState;
            _prisonerTransferState = prisonerTransferState;
        }

        public void SetTroopTransferableDelegate(TroopTransferableDelegate troopTransferableDelegate) => _troopTransferableDelegate = troopTransferableDelegate;

        private void SetPartyGoldChangeAmount(int newTotalAmount) => CurrentData.PartyGoldChangeAmount = newTotalAmount;

        /// <summary>The player moves troops from one side to the other, if they may be moved.</summary>
        public bool MoveTroop(CharacterObject character, int count, PartyRosterSide fromSide, TroopType type = TroopType.Member)
        {
            var members = type == TroopType.Member;
            var from = fromSide == PartyRosterSide.Left ? (members ? LeftMemberRoster : LeftPrisonerRoster) : (members ? RightMemberRoster : RightPrisonerRoster);
            var to = fromSide == PartyRosterSide.Left ? (members ? RightMemberRoster : RightPrisonerRoster) : (members ? LeftMemberRoster : LeftPrisonerRoster);
            // The transferable delegate gets null as the left owner party here. The game passes
            // the left side's party.
            if ((members ? _memberTransferState : _prisonerTransferState) == TransferState.NotTransferable
                || (_troopTransferableDelegate != null && !_troopTransferableDelegate(character, type, fromSide, null))
                || from.GetTroopCount(character) < count)
            {
                return false;
            }
            from.AddToCounts(character, -count);
            to.AddToCounts(character, count);
            Update?.Invoke(new PartyCommand(character, count, fromSide, type));
            return true;
        }

        /// <summary>The player presses Done: if the handler accepts, the gold changes hands and the screen closes.</summary>
        public bool DoneLogic(bool isForced)
        {
            if (!_doneHandler(LeftMemberRoster, LeftPrisonerRoster, RightMemberRoster, RightPrisonerRoster, new FlattenedTroopRoster(), new FlattenedTroopRoster(), isForced, null, null))
            {
                return false;
            }
            Hero.MainHero.Gold += CurrentData.PartyGoldChangeAmount;
            Game.Current.GameStateManager.PopState();
            return true;
        }
    }

    public class PartyScreenManager
    {
        /// <summary>
        /// Nothing in this class sets these fields, so the mode stays Normal and the logic stays
        /// null. The game's manager sets both when it opens the party screen.
        /// </summary>
        private PartyScreenMode _currentMode;
        private PartyScreenLogic _partyScreenLogic;

        public static PartyScreenManager Instance { get; } = new PartyScreenManager();

        public PartyScreenMode CurrentMode => _currentMode;

        public PartyScreenLogic PartyScreenLogic => _partyScreenLogic;
    }

    public class PartyState : TaleWorlds.Core.GameState
    {
        public PartyScreenLogic PartyScreenLogic { get; private set; }

        public void InitializeLogic(PartyScreenLogic partyScreenLogic) => PartyScreenLogic = partyScreenLogic;
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public interface IBannerEditorStateHandler
    {
    }
}
