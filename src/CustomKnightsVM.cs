/*
 * Backs a custom-troop editing screen for the character object looked up by the string id
 * "_knight_placeholder". It exposes that character's name, tier and type data, eight combat
 * skills, eleven gear slots, gender, culture and a remaining-points figure as bindable properties.
 * Skill, gear, name, culture and gender buttons forward to static methods of
 * CustomKnightsBehavior, and RefreshValues rebuilds every list from the character so the view
 * shows those changes. Recurit opens a party screen where tier 6 or higher regular troops from the
 * main party are moved onto an empty roster, and the screen's gold change drops by 1000 per man
 * moved. On confirmation, the same number of placeholder characters is added to the main party.
 * The promotion flow keeps its state in three static fields, so only the most recently opened
 * promotion screen is tracked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.EncyclopediaItems;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BetterPlayerKingdom
{
    
    
    class CustomKnightsVM : TaleWorlds.Library.ViewModel
    {
        /// <summary>
        /// Static, so it is shared by every instance. Recurit creates it, and both
        /// PartyScreenUpdate and ManageDone read it, so a second Recurit call replaces the logic
        /// those handlers see.
        /// </summary>
        private static PartyScreenLogic partyScreenLogic;
        /// <summary>
        /// Left-side member roster of the promotion screen. It starts empty in Recurit, and its
        /// TotalManCount is the number of troops currently picked for promotion.
        /// </summary>
        private static TroopRoster Upgrades;
        /// <summary>
        /// Man count of Upgrades at the previous party-screen update, used to turn the running
        /// total into a per-update difference. Recurit resets it to 0 together with a fresh empty
        /// roster.
        /// </summary>
        private static int _troop_count_old;

        /// <summary>
        /// View model for the preview of the edited character. It is replaced with a new instance
        /// on every refresh.
        /// </summary>
        private CharacterViewModel _unitCharacter;
        /// <summary>
        /// The character being edited. Every list below is built from it, and pointLeft sums its
        /// skills.
        /// </summary>
        private CharacterObject _character;
        /// <summary>
        /// Remaining skill points as text, for binding, computed by pointLeft.
        /// </summary>
        private string _pointsLeft;
        private MBBindingList<EncyclopediaSkillVM> _skills;
        private MBBindingList<BindingListStringItem> _name;
        private MBBindingList<StringItemWithHintVM> _propertiesList;
        /// <summary>
        /// Each gear list holds one CharacterEquipmentItemVM for its slot, built even when the
        /// slot's Item is null. The matching name list holds one label line.
        /// </summary>
        private MBBindingList<CharacterEquipmentItemVM> _weapons1;
        private MBBindingList<CharacterEquipmentItemVM> _weapons2;
        private MBBindingList<CharacterEquipmentItemVM> _weapons3;
        private MBBindingList<CharacterEquipmentItemVM> _weapons4;
        private MBBindingList<BindingListStringItem> _weapon1_name;
        private MBBindingList<BindingListStringItem> _weapon2_name;
        private MBBindingList<BindingListStringItem> _weapon3_name;
        private MBBindingList<BindingListStringItem> _weapon4_name;
        private MBBindingList<CharacterEquipmentItemVM> _helmet;
        private MBBindingList<CharacterEquipmentItemVM> _cape;
        private MBBindingList<CharacterEquipmentItemVM> _chest;
        private MBBindingList<CharacterEquipmentItemVM> _gloves;
        private MBBindingList<CharacterEquipmentItemVM> _boots;
        private MBBindingList<BindingListStringItem> _helmet_name;
        private MBBindingList<BindingListStringItem> _cape_name;
        private MBBindingList<BindingListStringItem> _chest_name;
        private MBBindingList<BindingListStringItem> _gloves_name;
        private MBBindingList<BindingListStringItem> _boots_name;
        private MBBindingList<CharacterEquipmentItemVM> _mount;
        private MBBindingList<CharacterEquipmentItemVM> _harness;
        private MBBindingList<BindingListStringItem> _mount_name;
        private MBBindingList<BindingListStringItem> _harness_name;
        /// <summary>
        /// Gender and culture are shown as one-line label lists, in the same style as the gear
        /// labels.
        /// </summary>
        private MBBindingList<BindingListStringItem> _gender_string;
        private MBBindingList<BindingListStringItem> _culture_string;
        
        /// <summary>
        /// Builds all bound lists once from the placeholder character. RefreshValues repeats the
        /// same steps, so a skill or property added here must also be added there to stay visible
        /// after a refresh.
        /// </summary>
        public CustomKnightsVM()
        {
            // The rest of the constructor dereferences _character, including Name, Equipment and
            // Culture, without a null check, so this id must resolve to an object.
            _character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            // The preview model is created first, and FillFrom then loads this character into it.
            UnitCharacter = new CharacterViewModel((CharacterViewModel.StanceTypes)4);
            this.UnitCharacter.FillFrom(_character, -1);
            this.PropertiesList = new MBBindingList<StringItemWithHintVM>();
            // Tier and type entries come from the game's helper, and PropertiesList holds just
            // these two, in this order.
            this.PropertiesList.Add(CampaignUIHelper.GetCharacterTierData(this._character, true));
            this.PropertiesList.Add(CampaignUIHelper.GetCharacterTypeData(this._character, true));

            this.Skills = new MBBindingList<EncyclopediaSkillVM>();
            // The eight skills listed here are the same eight that pointLeft subtracts from its
            // budget, so the shown values and the remaining points come from the same data.
            this.Skills.Clear();
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.OneHanded, _character.GetSkillValue(DefaultSkills.OneHanded)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.TwoHanded, _character.GetSkillValue(DefaultSkills.TwoHanded)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Polearm, _character.GetSkillValue(DefaultSkills.Polearm)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Bow, _character.GetSkillValue(DefaultSkills.Bow)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Crossbow, _character.GetSkillValue(DefaultSkills.Crossbow)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Throwing, _character.GetSkillValue(DefaultSkills.Throwing)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Athletics, _character.GetSkillValue(DefaultSkills.Athletics)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Riding, _character.GetSkillValue(DefaultSkills.Riding)));

            Name = new MBBindingList<BindingListStringItem>();
            // Name is a one-item list holding the character's name as text.
            Name.Add(new BindingListStringItem(_character.Name.ToString()));

            // Slots Weapon0 through Weapon3 are shown as Weapon 1 through Weapon 4. The label
            // reads "None" when the slot's Item is null and the item's name otherwise, for example
            // "Weapon 1 : None" for an empty first slot.
            Weapon1 = new MBBindingList<CharacterEquipmentItemVM>();
            // The extra weapon slot is never shown. RefreshValues must use the same slots.
            Weapon1.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon0].Item));
            Weapon1Name = new MBBindingList<BindingListStringItem>();
            Weapon1Name.Add(new BindingListStringItem("Weapon 1 : " + (_character.Equipment[EquipmentIndex.Weapon0].Item == null ? "None": _character.Equipment[EquipmentIndex.Weapon0].Item.Name.ToString())));
            Weapon2 = new MBBindingList<CharacterEquipmentItemVM>();
            Weapon2.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon1].Item));
            Weapon2Name = new MBBindingList<BindingListStringItem>();
            Weapon2Name.Add(new BindingListStringItem("Weapon 2 : " + (_character.Equipment[EquipmentIndex.Weapon1].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon1].Item.Name.ToString())));
            Weapon3 = new MBBindingList<CharacterEquipmentItemVM>();
            Weapon3.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon2].Item));
            Weapon3Name = new MBBindingList<BindingListStringItem>();
            Weapon3Name.Add(new BindingListStringItem("Weapon 3 : " + (_character.Equipment[EquipmentIndex.Weapon2].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon2].Item.Name.ToString())));
            Weapon4 = new MBBindingList<CharacterEquipmentItemVM>();
            Weapon4.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon3].Item));
            Weapon4Name = new MBBindingList<BindingListStringItem>();
            Weapon4Name.Add(new BindingListStringItem("Weapon 4 : " + (_character.Equipment[EquipmentIndex.Weapon3].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon3].Item.Name.ToString())));

            // The armour, mount and harness slots follow the same pattern: one item view plus one
            // label with the same null check.
            Helmet = new MBBindingList<CharacterEquipmentItemVM>();
            Helmet.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Head].Item));
            HelmetName = new MBBindingList<BindingListStringItem>();
            HelmetName.Add(new BindingListStringItem("Helmet : " + (_character.Equipment[EquipmentIndex.Head].Item == null ? "None" : _character.Equipment[EquipmentIndex.Head].Item.Name.ToString())));
            Cape = new MBBindingList<CharacterEquipmentItemVM>();
            Cape.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Cape].Item));
            CapeName = new MBBindingList<BindingListStringItem>();
            CapeName.Add(new BindingListStringItem("Cape : " + (_character.Equipment[EquipmentIndex.Cape].Item == null ? "None" : _character.Equipment[EquipmentIndex.Cape].Item.Name.ToString())));
            Chest = new MBBindingList<CharacterEquipmentItemVM>();
            Chest.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Body].Item));
            ChestName = new MBBindingList <BindingListStringItem>();
            ChestName.Add(new BindingListStringItem("Chest : " + (_character.Equipment[EquipmentIndex.Body].Item == null ? "None" : _character.Equipment[EquipmentIndex.Body].Item.Name.ToString())));
            Gloves = new MBBindingList<CharacterEquipmentItemVM>();
            Gloves.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Gloves].Item));
            GlovesName = new MBBindingList<BindingListStringItem>();
            GlovesName.Add(new BindingListStringItem("Gloves : " + (_character.Equipment[EquipmentIndex.Gloves].Item == null ? "None" : _character.Equipment[EquipmentIndex.Gloves].Item.Name.ToString())));
            Boots = new MBBindingList<CharacterEquipmentItemVM>();
            Boots.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Leg].Item));
            BootsName = new MBBindingList<BindingListStringItem>();
            BootsName.Add(new BindingListStringItem("Boots : " + (_character.Equipment[EquipmentIndex.Leg].Item == null ? "None" : _character.Equipment[EquipmentIndex.Leg].Item.Name.ToString())));
            Mount = new MBBindingList<CharacterEquipmentItemVM>();
            Mount.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Horse].Item));
            MountName = new MBBindingList<BindingListStringItem>();
            MountName.Add(new BindingListStringItem("Mount : " + (_character.Equipment[EquipmentIndex.Horse].Item == null ? "None" : _character.Equipment[EquipmentIndex.Horse].Item.Name.ToString())));
            Harness = new MBBindingList<CharacterEquipmentItemVM>();
            Harness.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.HorseHarness].Item));
            HarnessName = new MBBindingList<BindingListStringItem>();
            HarnessName.Add(new BindingListStringItem("Harness: " + (_character.Equipment[EquipmentIndex.HorseHarness].Item == null ? "None" : _character.Equipment[EquipmentIndex.HorseHarness].Item.Name.ToString())));
            GenderString = new MBBindingList<BindingListStringItem>();
            // The label is derived from IsFemale: true gives "Gender : Female" and false gives
            // "Gender : Male".
            GenderString.Add(new BindingListStringItem("Gender : " + ((_character.IsFemale) ? "Female": "Male")));
            CultureString = new MBBindingList<BindingListStringItem>();
            // Culture.Name is concatenated directly, so this line needs Culture to be set on the
            // character.
            CultureString.Add(new BindingListStringItem("Culture : " + (_character.Culture.Name)));

            // Computed last, from the same character. For example, skills summing to 480 give the
            // text "720".
            PointsLeft = pointLeft().ToString();
        }
        
        /// <summary>
        /// Notifies the view only when a different instance is assigned, so RefreshValues must
        /// assign a new CharacterViewModel for the preview to update.
        /// </summary>
        [DataSourceProperty]
        public CharacterViewModel UnitCharacter
        {
            get
            {
                return this._unitCharacter;
            }
            set
            {
                if (value != this._unitCharacter)
                {
                    this._unitCharacter = value;
                    this.OnPropertyChangedWithValue(value, "UnitCharacter");
                }
            }
        }
    
        /// <summary>
        /// Strings compare by value here, so assigning the same number text again raises no
        /// notification.
        /// </summary>
        [DataSourceProperty]
        public string PointsLeft
        {
            get
            {
                return this._pointsLeft;
            }
            set
            {
                if (value != this._pointsLeft)
                {
                    this._pointsLeft = value;
                    base.OnPropertyChangedWithValue(value, "PointsLeft");
                }
            }
        }

        /// <summary>
        /// Reference check only. RefreshValues clears and refills Skills in place, so this setter
        /// fires only for the constructor's assignment.
        /// </summary>
        [DataSourceProperty]
        public MBBindingList<EncyclopediaSkillVM> Skills
        {
            get
            {
                return this._skills;
            }
            set
            {
                if (value != this._skills)
                {
                    this._skills = value;
                    this.OnPropertyChangedWithValue(value, "Skills");
                }
            }
        }


        /// <summary>
        /// The gear list setters all follow one pattern: they notify with the new value only when
        /// the reference changes. RefreshValues keeps these same lists and edits their contents
        /// instead of reassigning them.
        /// </summary>
        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Weapon1
        {
            get
            {
                return this._weapons1;
            }
            set
            {
                if (value != this._weapons1)
                {
                    this._weapons1 = value;
                    this.OnPropertyChangedWithValue(value, "Weapon1");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Weapon2
        {
            get
            {
                return this._weapons2;
            }
            set
            {
                if (value != this._weapons2)
                {
                    this._weapons2 = value;
                    this.OnPropertyChangedWithValue(value, "Weapon2");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Weapon3
        {
            get
            {
                return this._weapons3;
            }
            set
            {
                if (value != this._weapons3)
                {
                    this._weapons3 = value;
                    this.OnPropertyChangedWithValue(value, "Weapon3");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Weapon4
        {
            get
            {
                return this._weapons4;
            }
            set
            {
                if (value != this._weapons4)
                {
                    this._weapons4 = value;
                    this.OnPropertyChangedWithValue(value, "Weapon4");
                }
            }
        }

        /// <summary>
        /// Same pattern as Weapon1, and the armour slot lists are also edited in place on refresh.
        /// </summary>
        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Helmet
        {
            get
            {
                return this._helmet;
            }
            set
            {
                if (value != this._helmet)
                {
                    this._helmet = value;
                    this.OnPropertyChangedWithValue(value, "Helmet");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Cape
        {
            get
            {
                return this._cape;
            }
            set
            {
                if (value != this._cape)
                {
                    this._cape = value;
                    this.OnPropertyChangedWithValue(value, "Cape");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Chest
        {
            get
            {
                return this._chest;
            }
            set
            {
                if (value != this._chest)
                {
                    this._chest = value;
                    this.OnPropertyChangedWithValue(value, "Chest");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Gloves
        {
            get
            {
                return this._gloves;
            }
            set
            {
                if (value != this._gloves)
                {
                    this._gloves = value;
                    this.OnPropertyChangedWithValue(value, "Gloves");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Boots
        {
            get
            {
                return this._boots;
            }
            set
            {
                if (value != this._boots)
                {
                    this._boots = value;
                    this.OnPropertyChangedWithValue(value, "Boots");
                }
            }
        }

        /// <summary>
        /// Mount and Harness are likewise kept and edited in place on refresh.
        /// </summary>
        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Mount
        {
            get
            {
                return this._mount;
            }
            set
            {
                if (value != this._mount)
                {
                    this._mount = value;
                    this.OnPropertyChangedWithValue(value, "Mount");
                }
            }
        }

        [DataSourceProperty]
        public MBBindingList<CharacterEquipmentItemVM> Harness
        {
            get
            {
                return this._harness;
            }
            set
            {
                if (value != this._harness)
                {
                    this._harness = value;
                    this.OnPropertyChangedWithValue(value, "Harness");
                }
            }
        }

        /// <summary>
        /// The label lists notify through OnPropertyChanged without a value. RefreshValues assigns
        /// a new list each time, so the reference check passes: the notification fires while the
        /// new list is still empty, and the Add that follows fills it.
        /// </summary>
        [DataSourceProperty]
        public MBBindingList<BindingListStringItem> Weapon1Name
        {
            get => _weapon1_name;
            set
            {
                if (value == _weapon1_name) return;
                _weapon1_name = value;
                this.OnPropertyChanged("Weapon1Name");
            }
        }
        public MBBindingList<BindingListStringItem> Weapon2Name
        {
            get => _weapon2_name;
            set
            {
                if (value == _weapon2_name) return;
                _weapon2_name = value;
                this.OnPropertyChanged("Weapon2Name");
            }
        }
        public MBBindingList<BindingListStringItem> Weapon3Name
        {
            get => _weapon3_name;
            set
            {
                if (value == _weapon3_name) return;
                _weapon3_name = value;
                this.OnPropertyChanged("Weapon3Name");
            }
        }
        public MBBindingList<BindingListStringItem> Weapon4Name
        {
            get => _weapon4_name;
            set
            {
                if (value == _weapon4_name) return;
                _weapon4_name = value;
                this.OnPropertyChanged("Weapon4Name");
            }
        }
        public MBBindingList<BindingListStringItem> HelmetName
        {
            get => _helmet_name;
            set
            {
                if (value == _helmet_name) return;
                _helmet_name = value;
                this.OnPropertyChanged("HelmetName");
            }
        }
        public MBBindingList<BindingListStringItem> CapeName
        {
            get => _cape_name;
            set
            {
                if (value == _cape_name) return;
                _cape_name = value;
                this.OnPropertyChanged("CapeName");
            }
        }
        public MBBindingList<BindingListStringItem> ChestName
        {
            get => _chest_name;
            set
            {
                if (value == _chest_name) return;
                _chest_name = value;
                this.OnPropertyChanged("ChestName");
            }
        }
        public MBBindingList<BindingListStringItem> GlovesName
        {
            get => _gloves_name;
            set
            {
                if (value == _gloves_name) return;
                _gloves_name = value;
                this.OnPropertyChanged("GlovesName");
            }
        }
        public MBBindingList<BindingListStringItem> BootsName
        {
            get => _boots_name;
            set
            {
                if (value == _boots_name) return;
                _boots_name = value;
                this.OnPropertyChanged("BootsName");
            }
        }
        public MBBindingList<BindingListStringItem> MountName
        {
            get => _mount_name;
            set
            {
                if (value == _mount_name) return;
                _mount_name = value;
                this.OnPropertyChanged("MountName");
            }
        }
        public MBBindingList<BindingListStringItem> HarnessName
        {
            get => _harness_name;
            set
            {
                if (value == _harness_name) return;
                _harness_name = value;
                this.OnPropertyChanged("HarnessName");
            }
        }
        /// <summary>
        /// GenderString and CultureString are rebuilt on refresh the same way as the gear labels.
        /// </summary>
        public MBBindingList<BindingListStringItem> GenderString
        {
            get => _gender_string;
            set
            {
                if (value == _gender_string) return;
                _gender_string = value;
                this.OnPropertyChanged("GenderString");
            }
        }
        public MBBindingList<BindingListStringItem> CultureString
        {
            get => _culture_string;
            set
            {
                if (value == _culture_string) return;
                _culture_string = value;
                this.OnPropertyChanged("CultureString");
            }
        }

        /// <summary>
        /// Name is cleared and refilled in place by RefreshValues, so this setter only notifies for
        /// the constructor's assignment.
        /// </summary>
        public MBBindingList<BindingListStringItem> Name
        {
            get => _name;
            set
            {
                if (value == _name) return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }


        /// <summary>
        /// PropertiesList is likewise edited in place on refresh.
        /// </summary>
        [DataSourceProperty]
        public MBBindingList<StringItemWithHintVM> PropertiesList
        {
            get
            {
                return this._propertiesList;
            }
            set
            {
                if (value != this._propertiesList)
                {
                    this._propertiesList = value;
                    this.OnPropertyChangedWithValue(value, "PropertiesList");
                }
            }
        }

        /// <summary>
        /// Closes the screen through CustomKnightsBehavior.DeleteVMLayer, the same call ManageDone
        /// makes after a successful promotion.
        /// </summary>
        public void Close()
        {
            CustomKnightsBehavior.DeleteVMLayer();
        }

        /// <summary>
        /// Rebuilds every bound value from the character so edits made through
        /// CustomKnightsBehavior appear. Lists bound by reference (Name, PropertiesList, Skills and
        /// the gear item lists) are cleared and refilled. The label lists and the preview get new
        /// instances, which passes their setters' reference check.
        /// </summary>
        public override void RefreshValues()
        {
            base.RefreshValues();
            // Name and PropertiesList keep their list objects, so only their contents change.
            Name.Clear();
            Name.Add(new BindingListStringItem(_character.Name.ToString()));
            PropertiesList.Clear();
            PropertiesList.Add(CampaignUIHelper.GetCharacterTierData(this._character, true));
            PropertiesList.Add(CampaignUIHelper.GetCharacterTypeData(this._character, true));

            // Same eight skills in the same order as the constructor.
            this.Skills.Clear();
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.OneHanded, this._character.GetSkillValue(DefaultSkills.OneHanded)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.TwoHanded, this._character.GetSkillValue(DefaultSkills.TwoHanded)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Polearm, this._character.GetSkillValue(DefaultSkills.Polearm)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Bow, this._character.GetSkillValue(DefaultSkills.Bow)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Crossbow, this._character.GetSkillValue(DefaultSkills.Crossbow)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Throwing, this._character.GetSkillValue(DefaultSkills.Throwing)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Athletics, this._character.GetSkillValue(DefaultSkills.Athletics)));
            this.Skills.Add(new EncyclopediaSkillVM(DefaultSkills.Riding, this._character.GetSkillValue(DefaultSkills.Riding)));


            // Each slot clears and re-adds its item view, then gets a new label list. The
            // slot-to-label mapping matches the constructor, with Weapon0 shown as Weapon 1.
            Weapon1.Clear();
            Weapon1.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon0].Item));
            Weapon1Name = new MBBindingList<BindingListStringItem>();
            Weapon1Name.Add(new BindingListStringItem("Weapon 1 : " + (_character.Equipment[EquipmentIndex.Weapon0].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon0].Item.Name.ToString())));
            Weapon2.Clear();
            Weapon2.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon1].Item));
            Weapon2Name = new MBBindingList<BindingListStringItem>();
            Weapon2Name.Add(new BindingListStringItem("Weapon 2 : " + (_character.Equipment[EquipmentIndex.Weapon1].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon1].Item.Name.ToString())));
            Weapon3.Clear();
            Weapon3.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon2].Item));
            Weapon3Name = new MBBindingList<BindingListStringItem>();
            Weapon3Name.Add(new BindingListStringItem("Weapon 3 : " + (_character.Equipment[EquipmentIndex.Weapon2].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon2].Item.Name.ToString())));
            Weapon4.Clear();
            Weapon4.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Weapon3].Item));
            Weapon4Name = new MBBindingList<BindingListStringItem>();
            Weapon4Name.Add(new BindingListStringItem("Weapon 4 : " + (_character.Equipment[EquipmentIndex.Weapon3].Item == null ? "None" : _character.Equipment[EquipmentIndex.Weapon3].Item.Name.ToString())));

            // The armour, mount and harness slots repeat the same clear-and-refill steps.
            Helmet.Clear();
            Helmet.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Head].Item));
            HelmetName = new MBBindingList<BindingListStringItem>();
            HelmetName.Add(new BindingListStringItem("Helmet : " + (_character.Equipment[EquipmentIndex.Head].Item == null ? "None" : _character.Equipment[EquipmentIndex.Head].Item.Name.ToString())));
            Cape.Clear();
            Cape.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Cape].Item));
            CapeName = new MBBindingList<BindingListStringItem>();
            CapeName.Add(new BindingListStringItem("Cape : " + (_character.Equipment[EquipmentIndex.Cape].Item == null ? "None" : _character.Equipment[EquipmentIndex.Cape].Item.Name.ToString())));
            Chest.Clear();
            Chest.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Body].Item));
            ChestName = new MBBindingList<BindingListStringItem>();
            ChestName.Add(new BindingListStringItem("Chest : " + (_character.Equipment[EquipmentIndex.Body].Item == null ? "None" : _character.Equipment[EquipmentIndex.Body].Item.Name.ToString())));
            Gloves.Clear();
            Gloves.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Gloves].Item));
            GlovesName = new MBBindingList<BindingListStringItem>();
            GlovesName.Add(new BindingListStringItem("Gloves : " + (_character.Equipment[EquipmentIndex.Gloves].Item == null ? "None" : _character.Equipment[EquipmentIndex.Gloves].Item.Name.ToString())));
            Boots.Clear();
            Boots.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Leg].Item));
            BootsName = new MBBindingList<BindingListStringItem>();
            BootsName.Add(new BindingListStringItem("Boots : " + (_character.Equipment[EquipmentIndex.Leg].Item == null ? "None" : _character.Equipment[EquipmentIndex.Leg].Item.Name.ToString())));
            Mount.Clear();
            Mount.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.Horse].Item));
            MountName = new MBBindingList<BindingListStringItem>();
            MountName.Add(new BindingListStringItem("Mount : " + (_character.Equipment[EquipmentIndex.Horse].Item == null ? "None" : _character.Equipment[EquipmentIndex.Horse].Item.Name.ToString())));
            Harness.Clear();
            Harness.Add(new CharacterEquipmentItemVM(_character.Equipment[EquipmentIndex.HorseHarness].Item));
            HarnessName = new MBBindingList<BindingListStringItem>();
            HarnessName.Add(new BindingListStringItem("Harness: " + (_character.Equipment[EquipmentIndex.HorseHarness].Item == null ? "None" : _character.Equipment[EquipmentIndex.HorseHarness].Item.Name.ToString())));
            // Rebuilt on each refresh so results of ChangeGender and ChangeCulture appear.
            GenderString = new MBBindingList<BindingListStringItem>();
            GenderString.Add(new BindingListStringItem("Gender : " + ((_character.IsFemale) ? "Female" : "Male")));
            CultureString = new MBBindingList<BindingListStringItem>();
            CultureString.Add(new BindingListStringItem("Culture : " + (_character.Culture.Name)));


            // The character is looked up again only here. The lists above are built from the
            // reference already held, while the preview and PointsLeft below use this lookup.
            this._character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            // A new preview instance each time makes the UnitCharacter setter notify the view.
            UnitCharacter = new CharacterViewModel((CharacterViewModel.StanceTypes)4);
            this.UnitCharacter.FillFrom(this._character, -1);
            // Recomputed last, so the text reflects the character's current skills.
            PointsLeft = pointLeft().ToString();
        }


        /// <summary>
        /// Budget of 1200 skill points minus the eight shown skills. Example: OneHanded 120,
        /// TwoHanded 60, Polearm 100, Bow 40, Crossbow 20, Throwing 30, Riding 90 and Athletics 80
        /// sum to 540, leaving 660. The result is not clamped, so it goes below zero when the
        /// skills total more than 1200.
        /// </summary>
        public int pointLeft()
        {
            return 1200 - _character.GetSkillValue(DefaultSkills.OneHanded) - _character.GetSkillValue(DefaultSkills.TwoHanded) - _character.GetSkillValue(DefaultSkills.Polearm) - _character.GetSkillValue(DefaultSkills.Bow) - _character.GetSkillValue(DefaultSkills.Crossbow) - _character.GetSkillValue(DefaultSkills.Throwing) - _character.GetSkillValue(DefaultSkills.Riding) - _character.GetSkillValue(DefaultSkills.Athletics);
        }


        /// <summary>
        /// Holding LeftShift asks for +5, otherwise +1, capped by the points left. Example: with 3
        /// points left, Shift+click passes Math.Min(5, 3) = 3, and with 0 left it passes 0. The
        /// delta goes to CustomKnightsBehavior.UpdateSkill; this view model neither changes the
        /// skill nor refreshes itself here.
        /// </summary>
        public void OneHandPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.OneHanded, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.OneHanded, Math.Min(1, pointLeft()));
            }
        }
        /// <summary>
        /// Passes -5 with LeftShift and -1 otherwise. This method does not check the delta against
        /// the current skill value.
        /// </summary>
        public void OneHandMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.OneHanded, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.OneHanded, -1);
            }

        }
        /// <summary>
        /// The remaining Plus/Minus pairs repeat this pattern, one pair per shown skill. A new
        /// skill needs a pair here, an entry in both skill lists and a term in pointLeft.
        /// </summary>
        public void TwoHandPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.TwoHanded, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.TwoHanded, Math.Min(1, pointLeft()));
            }

        }
        public void TwoHandMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.TwoHanded, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.TwoHanded, -1);
            }

        }
        public void PolearmPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Polearm, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Polearm, Math.Min(1, pointLeft()));
            }

        }
        public void PolearmMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Polearm, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Polearm, -1);
            }

        }
        public void BowPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Bow, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Bow, Math.Min(1, pointLeft()));
            }

        }
        public void BowMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Bow, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Bow, -1);
            }

        }
        public void CrossbowPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Crossbow, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Crossbow, Math.Min(1, pointLeft()));
            }

        }
        public void CrossbowMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Crossbow, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Crossbow, -1);
            }
        }
        public void ThrowingPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Throwing, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Throwing, Math.Min(1, pointLeft()));
            }

        }
        public void ThrowingMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Throwing, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Throwing, -1);
            }

        }
        /// <summary>
        /// Riding and Athletics come last here, while pointLeft subtracts them in the other order;
        /// the order does not change the total.
        /// </summary>
        public void RidingPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Riding, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Riding, Math.Min(1, pointLeft()));
            }

        }
        public void RidingMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Riding, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Riding, -1);
            }

        }
        public void AthleticsPlus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Athletics, Math.Min(5, pointLeft()));
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Athletics, Math.Min(1, pointLeft()));
            }

        }
        public void AthleticsMinus()
        {
            if (Input.IsKeyDown(InputKey.LeftShift))
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Athletics, -5);
            }
            else
            {
                CustomKnightsBehavior.UpdateSkill(DefaultSkills.Athletics, -1);
            }

        }

        /// <summary>
        /// Opens the promotion party screen, and the setup must finish before PushState. The
        /// manager's mode is forced to TroopsManage, and the logic gets an empty left roster, trade
        /// rules, the transfer filter and the update handler. Then both the PartyState and the
        /// manager are pointed at this logic.
        /// </summary>
        public void Recurit()
        {

            // Stored in the static field so PartyScreenUpdate and ManageDone can read this
            // screen's gold figures.
            partyScreenLogic = new PartyScreenLogic();

            // _currentMode is a non-public field reached by reflection. If GetField returns null,
            // the mode is left as it was and the screen still opens.
            FieldInfo currentModeField = PartyScreenManager.Instance.GetType().GetField("_currentMode", BindingFlags.Instance | BindingFlags.NonPublic);
            if (currentModeField != null)
            {
                currentModeField.SetValue(PartyScreenManager.Instance, PartyScreenMode.TroopsManage);
            }

            // A fresh empty roster becomes the left side. Resetting the counter with it makes the
            // first update's difference equal the men moved in this session: moving 2 men first
            // yields 2 - 0 = 2.
            Upgrades = TroopRoster.CreateDummyTroopRoster();
            _troop_count_old = 0;

            // Upgrades is the left roster and the main party is the owner, and ManageDone is
            // passed as the done callback.
            partyScreenLogic.Initialize(Upgrades, TroopRoster.CreateDummyTroopRoster(), MobileParty.MainParty, true, new TextObject("Promote", null), 0, ManageDone, new TextObject("Promote to royal guards", null), false, false);
            // Sets the three transfer states. TroopTransferableDelegate then decides per troop,
            // and it refuses prisoners in any case.
            partyScreenLogic.InitializeTrade(PartyScreenLogic.TransferState.Transferable, PartyScreenLogic.TransferState.Transferable, PartyScreenLogic.TransferState.NotTransferable);
            partyScreenLogic.SetTroopTransferableDelegate(TroopTransferableDelegate);
            // Subscribed so every party command recomputes the gold change, as PartyScreenUpdate
            // shows.
            partyScreenLogic.Update += PartyScreenUpdate;
            PartyState partyState = Game.Current.GameStateManager.CreateState<PartyState>();
            partyState.InitializeLogic(partyScreenLogic);
            // Also via reflection, the manager's own _partyScreenLogic is replaced so it refers to
            // the logic the state uses. This step is skipped if the field is not found.
            FieldInfo partyScreenLogicField = PartyScreenManager.Instance.GetType().GetField("_partyScreenLogic", BindingFlags.Instance | BindingFlags.NonPublic);
            if (partyScreenLogicField != null)
            {
                partyScreenLogicField.SetValue(PartyScreenManager.Instance, partyScreenLogic);
            }
            // Pushed last, once the logic and the manager are fully set up.
            Game.Current.GameStateManager.PushState(partyState, 0);

        }
        /// <summary>
        /// Runs on each party command. The command itself is not inspected, only the left roster's
        /// man count.
        /// </summary>
        private void PartyScreenUpdate(PartyScreenLogic.PartyCommand command)
        {
            // SetPartyGoldChangeAmount is non-public and is reached by reflection. If the method
            // is not found, setGoldChangeAmount is null and the Invoke below throws on every update.
            var setGoldChangeAmount = typeof(PartyScreenLogic).GetMethod("SetPartyGoldChangeAmount", BindingFlags.Instance | BindingFlags.NonPublic);
            int newlyPromoted = Upgrades.TotalManCount - _troop_count_old;
            _troop_count_old = Upgrades.TotalManCount;
            // Each promote-screen update bills the change in promoted head count since the last
            // call. Example: the roster goes from 2 to 5 men, so newlyPromoted is 3 and the gold
            // change drops by 3000; moving one back gives -1 and refunds 1000.
            setGoldChangeAmount.Invoke(partyScreenLogic, new object[] { partyScreenLogic.CurrentData.PartyGoldChangeAmount - 1000 * newlyPromoted });
        }
        /// <summary>
        /// Heroes never move. Regular members move only at tier 6 or above, and never the
        /// placeholder troop that ManageDone adds. Prisoners and any other troop type are refused.
        /// Example: a tier 5 member gives false and a tier 6 member gives true. The side and party
        /// arguments are not read.
        /// </summary>
        private bool TroopTransferableDelegate(CharacterObject character, PartyScreenLogic.TroopType type, PartyScreenLogic.PartyRosterSide side, PartyBase LeftOwnerParty)
        {
            if (character.IsHero)
            {
                return false;
            }
            if (type == PartyScreenLogic.TroopType.Member)
            {
                return character.Tier >= 6 && character.StringId != "_knight_placeholder";
            }
            if (type == PartyScreenLogic.TroopType.Prisoner)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// The count of men on the left roster becomes the number of placeholder troops added to
        /// the main party. Example: with 4 men promoted, PartyGoldChangeAmount at -4000 and 3500
        /// gold on hand, 4000 &gt; 3500, so a message is shown and false is returned. With 5000
        /// gold, 4 placeholders are added and the layer is removed.
        /// </summary>
        private bool ManageDone(TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster, TroopRoster rightMemberRoster, TroopRoster rightPrisonRoster, FlattenedTroopRoster takenPrisonerRoster, FlattenedTroopRoster releasedPrisonerRoster, bool isForced, List<MobileParty> leftParties, List<MobileParty> rightParties)
        {
            int promoted = leftMemberRoster.TotalManCount;
            // PartyGoldChangeAmount falls by 1000 for each man promoted, so the cost is its opposite.
            // If the cost is more than the hero's gold, the promotion is refused and nothing is added.
            if (-partyScreenLogic.CurrentData.PartyGoldChangeAmount > Hero.MainHero.Gold)
            {
                InformationManager.DisplayMessage(new InformationMessage("Not enought gold"));
                return false;
            }
            // This method only adds placeholders by count. The troops on the left roster are not
            // touched here.
            MobileParty.MainParty.MemberRoster.AddToCounts(Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder"), promoted);
            // Closes the custom screen layer after a successful promotion.
            CustomKnightsBehavior.DeleteVMLayer();
            return true;
        }
        /// <summary>
        /// Gear buttons pass a slot key string to UpgradeGear. Weapon keys are zero-based, so
        /// ChangeWep1 sends "Wep0", which matches Weapon0 being shown as Weapon 1.
        /// </summary>
        public void ChangeWep1() { CustomKnightsBehavior.UpgradeGear("Wep0"); }
        public void ChangeWep2() { CustomKnightsBehavior.UpgradeGear("Wep1"); }
        public void ChangeWep3() { CustomKnightsBehavior.UpgradeGear("Wep2"); }
        public void ChangeWep4() { CustomKnightsBehavior.UpgradeGear("Wep3"); }
        public void ChangeHelmet() { CustomKnightsBehavior.UpgradeGear("Head"); }
        public void ChangeCape() { CustomKnightsBehavior.UpgradeGear("Cape"); }
        public void ChangeChestArmor() { CustomKnightsBehavior.UpgradeGear("Body"); }
        public void ChangeGloves() { CustomKnightsBehavior.UpgradeGear("Gloves"); }
        public void ChangeBoots() { CustomKnightsBehavior.UpgradeGear("Leg"); }
        public void ChangeMount() { CustomKnightsBehavior.UpgradeGear("Horse"); }
        public void ChangeHarness() { CustomKnightsBehavior.UpgradeGear("Harness"); }
        /// <summary>
        /// Rename, culture and gender changes are also delegated. Within this class, their results
        /// appear in the bound lists only after RefreshValues runs.
        /// </summary>
        public void Rename() { CustomKnightsBehavior.rename(); }

        public void ChangeCulture() { CustomKnightsBehavior.ChangeCulture(); }

        public void ChangeGender() { CustomKnightsBehavior.ChangeGender(); }

        /// <summary>
        /// Hover hint for the promote button. The 1000 per unit stated here is the same rate
        /// PartyScreenUpdate applies, so change both together.
        /// </summary>
        public void ExecuteBeginHint1()
        {
            InformationManager.AddHintInformation("Promote tier 6 troops into royal guards\nCost 1000<img src=\"Icons\\Coin@2x\"> per unit");
        }
        /// <summary>
        /// Hides the hint shown by ExecuteBeginHint1.
        /// </summary>
        public void ExecuteEndHint()
        {
            InformationManager.HideInformations();
        }
    }
}
