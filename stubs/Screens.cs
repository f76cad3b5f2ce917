// Stand-in for the host game's API: screens, layers, Gauntlet movies and the banner editor view.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Engine.Screens;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.Engine
{
    public static class LoadingWindow
    {
        private static bool enabled;

        /// <summary>
        /// Only sets a flag in this stub. In the game, enabling the global loading window puts the
        /// loading screen up over the current screen.
        /// </summary>
        public static void EnableGlobalLoadingWindow() => enabled = true;

        public static void DisableGlobalLoadingWindow() => enabled = false;

        public static bool GetGlobalLoadingWindowState() => enabled;
    }
}

namespace TaleWorlds.Engine.Screens
{
    public class InputRestrictions
    {
        public bool MouseVisibility { get; private set; }

        public InputUsageMask InputUsageMask { get; private set; } = InputUsageMask.Invalid;

        public void SetInputRestrictions(bool isMouseVisible = true, InputUsageMask mask = InputUsageMask.All)
        {
            MouseVisibility = isMouseVisible;
            InputUsageMask = mask;
        }

        public void ResetInputRestrictions()
        {
            MouseVisibility = false;
            InputUsageMask = InputUsageMask.Invalid;
        }
    }

    public class ScreenLayer
    {
        public InputRestrictions InputRestrictions { get; } = new InputRestrictions();

        public bool IsFocusLayer { get; set; }
    }

    public class SceneLayer : ScreenLayer
    {
    }

    public abstract class ScreenBase
    {
        private readonly List<ScreenLayer> _layers = new List<ScreenLayer>();

        public IReadOnlyList<ScreenLayer> Layers => _layers;

        public void AddLayer(ScreenLayer layer)
        {
            if (!_layers.Contains(layer))
            {
                _layers.Add(layer);
            }
        }

        public void RemoveLayer(ScreenLayer layer) => _layers.Remove(layer);

        protected internal virtual void OnInitialize()
        {
        }

        protected internal virtual void OnFinalize()
        {
        }

        protected internal virtual void OnActivate()
        {
        }

        protected internal virtual void OnDeactivate()
        {
        }

        protected internal virtual void OnFrameTick(float dt)
        {
        }
    }

    /// <summary>The campaign map, the screen a campaign starts on.</summary>
    public class MapScreen : ScreenBase
    {
    }

    public static class ScreenManager
    {
        private static readonly List<ScreenBase> screens = new List<ScreenBase>();

        public static ScreenBase TopScreen => screens.LastOrDefault();

        public static ScreenLayer FocusedLayer { get; private set; }

        public static void TrySetFocus(ScreenLayer layer) => FocusedLayer = layer;

        public static void PushScreen(ScreenBase screen)
        {
            screens.Add(screen);
            screen.OnInitialize();
            screen.OnActivate();
        }

        /// <summary>
        /// Takes the screen to remove and takes it out wherever it sits in the list. The game's
        /// PopScreen takes no argument and always pops the top screen.
        /// </summary>
        public static void PopScreen(ScreenBase screen)
        {
            screen.OnDeactivate();
            screen.OnFinalize();
            screens.Remove(screen);
        }

        internal static void Reset(ScreenBase root)
        {
            screens.Clear();
            FocusedLayer = null;
            PushScreen(root);
        }
    }
}

namespace TaleWorlds.GauntletUI.Data
{
    public interface IGauntletMovie
    {
        string MovieName { get; }

        ViewModel DataSource { get; }
    }

    /// <summary>A movie built from a module's GUI/Prefabs/&lt;name&gt;.xml, bound to its data source.</summary>
    public class GauntletMovie : IGauntletMovie
    {
        internal GauntletMovie(string movieName, ViewModel dataSource, XElement prefab = null)
        {
            MovieName = movieName;
            DataSource = dataSource;
            Prefab = prefab;
        }

        public string MovieName { get; }

        public ViewModel DataSource { get; }

        public XElement Prefab { get; }

        internal static GauntletMovie Load(string movieName, ViewModel dataSource)
        {
            var path = GameHost.ModuleFolders.Select(folder => Path.Combine(folder, "GUI", "Prefabs", movieName + ".xml")).FirstOrDefault(File.Exists);
            if (path == null)
            {
                throw new FileNotFoundException("No prefab for movie " + movieName);
            }
            return new GauntletMovie(movieName, dataSource, XElement.Load(path));
        }

        /// <summary>Runs the method that the widget with this Id binds to the command, on the data source.</summary>
        public void RunCommand(string widgetId, string command = "Command.Click")
        {
            var widget = Prefab.Descendants().Single(e => (string)e.Attribute("Id") == widgetId);
            var methodName = (string)widget.Attribute(command) ?? throw new InvalidOperationException(widgetId + " has no " + command);
            DataSource.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public).Invoke(DataSource, null);
        }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    public class GauntletLayer : ScreenLayer
    {
        /// <summary>
        /// All three arguments are ignored in this stub. In the game, localOrder decides where the
        /// layer sorts among the screen's layers.
        /// </summary>
        public GauntletLayer(int localOrder, string categoryId = "GauntletLayer", bool shouldClear = false)
        {
        }

        public List<IGauntletMovie> Movies { get; } = new List<IGauntletMovie>();

        public IGauntletMovie LoadMovie(string movieName, ViewModel dataSource)
        {
            var movie = GauntletMovie.Load(movieName, dataSource);
            Movies.Add(movie);
            return movie;
        }

        public void ReleaseMovie(IGauntletMovie movie) => Movies.Remove(movie);
    }
}

namespace TaleWorlds.MountAndBlade.View.Screen
{
    [AttributeUsage(AttributeTargets.Class)]
    public class GameStateScreenAttribute : Attribute
    {
        public GameStateScreenAttribute(Type gameStateType)
        {
            GameStateType = gameStateType;
        }

        public Type GameStateType { get; }
    }
}

namespace TaleWorlds.Core.ViewModelCollection
{
    public class BannerViewModel : ViewModel
    {
        private uint _primaryColor;
        private uint _sigilColor;

        public BannerViewModel(Banner banner)
        {
            _primaryColor = banner.GetPrimaryColor();
            _sigilColor = banner.GetFirstIconColor();
        }

        public uint GetPrimaryColor() => _primaryColor;

        public uint GetSigilColor() => _sigilColor;

        /// <summary>The player picks the colours in the editor.</summary>
        public void SetColors(uint primaryColor, uint sigilColor)
        {
            _primaryColor = primaryColor;
            _sigilColor = sigilColor;
        }
    }

    public class BannerEditorVM : ViewModel
    {
        private readonly ControlCharacterCreationStage _affirmativeAction;
        private readonly ControlCharacterCreationStage _negativeAction;

        public BannerEditorVM(Banner banner, ControlCharacterCreationStage affirmativeAction, ControlCharacterCreationStage negativeAction)
        {
            BannerVM = new BannerViewModel(banner);
            _affirmativeAction = affirmativeAction;
            _negativeAction = negativeAction;
        }

        public BannerViewModel BannerVM { get; }

        public bool CanChangeBackgroundColor { get; private set; }

        public void SetClanRelatedRules(bool canChangeBackgroundColor) => CanChangeBackgroundColor = canChangeBackgroundColor;

        public void ExecuteDone() => _affirmativeAction();

        public void ExecuteCancel() => _negativeAction();
    }
}

namespace SandBox.GauntletUI
{
    /// <summary>The banner editor: its data source is the movie's, so the host reaches Done and Cancel there.</summary>
    public class BannerEditorView
    {
        /// <summary>
        /// Only the banner, the two stage callbacks and an empty scene layer are kept. The
        /// character, the button texts and the stage-navigation callbacks are ignored, and the
        /// movie is added without its prefab. The game builds the editor's scene with the character
        /// holding the banner.
        /// </summary>
        public BannerEditorView(BasicCharacterObject character, Banner banner, ControlCharacterCreationStage affirmativeAction, TextObject affirmativeActionText, ControlCharacterCreationStage negativeAction, TextObject negativeActionText, ControlCharacterCreationStage onRefresh = null, Func<int> getCurrentStageIndexAction = null, Func<int> getTotalStageCountAction = null, Func<int> getFurthestIndexAction = null, Action<int> goToIndexAction = null)
        {
            DataSource = new BannerEditorVM(banner, affirmativeAction, negativeAction);
            GauntletLayer = new GauntletLayer(1);
            GauntletLayer.Movies.Add(new GauntletMovie("BannerEditor", DataSource));
            SceneLayer = new SceneLayer();
        }

        public BannerEditorVM DataSource { get; }

        public GauntletLayer GauntletLayer { get; }

        public SceneLayer SceneLayer { get; }

        public void OnTick(float dt)
        {
        }

        public void OnDeactivate()
        {
        }

        public void OnFinalize() => GauntletLayer.Movies.Clear();
    }
}
