/*
 * Stand-in for the game's client API: the client side's core API, world and player, input, network
 * channel, HUD dialogs and GUI composers. Custom draw elements draw for real with Mono.Cairo onto
 * an image surface that the host can write as PNG.
 */
using System.Runtime.InteropServices;
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Client;

/// <summary>
/// Keeps client traffic and dialogs as plain in-memory state: packets only pile up in the ToServer
/// list, and opening or closing a HudElement only flips a flag and prints a world event.
/// </summary>
public enum EnumMouseButton { Left, Middle, Right }
public enum EnumDialogArea { None, CenterMiddle }

public class WorldInteraction { public string ActionLangCode; public EnumMouseButton MouseButton; }

public delegate void NetworkServerMessageHandler<T>(T packet);
public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);

public class IClientNetworkChannel(string name, List<(string, int, byte[])> toServer) : INetworkChannel {
    public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

    public void SendPacket<T>(T message) {
        var (index, data) = Pack(message);
        toServer.Add((name, index, data));
    }
}

public class IClientNetworkAPI {
    public readonly List<(string Channel, int Index, byte[] Data)> ToServer = new();
    public readonly Dictionary<string, IClientNetworkChannel> Channels = new();
    public IClientNetworkChannel RegisterChannel(string name) => Channels[name] = new IClientNetworkChannel(name, ToServer);
}

public class MouseButtonState { public bool Left, Right; }

public class IInputAPI {
    public event OnEntityAction InWorldAction;
    public MouseButtonState InWorldMouseButton = new();

    /// <summary>Runs the action through the handlers; false when one of them prevents it.</summary>
    public bool TriggerInWorldAction(EnumEntityAction action, bool on) {
        EnumHandling handled = EnumHandling.PassThrough;
        InWorldAction?.Invoke(action, on, ref handled);
        return handled != EnumHandling.PreventDefault;
    }
}

public class IClientPlayer : IPlayer { }

public class IClientWorldAccessor : IWorldAccessor {
    public IClientPlayer Player;
    /// <summary>
    /// Only the own player is found here; the game's client world also knows the other online
    /// players.
    /// </summary>
    public override IPlayer PlayerByUid(string uid) => uid == Player.PlayerUID ? Player : null;
}

public class GuiElement {
    /// <summary>
    /// Fixed at a scale of 1, where the game multiplies by the user's GUI scale.
    /// </summary>
    public static double scaled(double value) => value * 1.0;
}

public class GuiElementCustomDraw(ElementBounds bounds, DrawDelegateWithBounds draw) : GuiElement {
    static GuiElementCustomDraw() => NativeLibrary.SetDllImportResolver(typeof(Context).Assembly,
        (name, _, _) => name.Contains("cairo") ? NativeLibrary.Load("libcairo.so.2") : IntPtr.Zero);

    /// <summary>What the last redraw drew.</summary>
    public ImageSurface Surface;

    public void Redraw() {
        var surface = new ImageSurface(Format.Argb32, (int)bounds.InnerWidth, (int)bounds.InnerHeight);
        using (var ctx = new Context(surface)) draw(ctx, surface, bounds);
        surface.Flush();
        Surface?.Dispose();
        Surface = surface;
    }
}

public class ElementBounds {
    public EnumDialogArea Alignment;
    public double fixedX, fixedY, fixedWidth, fixedHeight;
    public double InnerWidth => GuiElement.scaled(fixedWidth);
    public double InnerHeight => GuiElement.scaled(fixedHeight);

    public static ElementBounds Fixed(EnumDialogArea alignment, double x, double y, double width, double height) =>
        new() { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
    public static ElementBounds Fixed(double x, double y, double width, double height) => Fixed(EnumDialogArea.None, x, y, width, height);
}

public class GuiComposer {
    public readonly Dictionary<string, GuiElement> Elements = new();

    public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key) {
        Elements[key] = new GuiElementCustomDraw(bounds, onDraw);
        return this;
    }

    public GuiComposer Compose(bool focusFirstElement = true) {
        foreach (var element in Elements.Values.OfType<GuiElementCustomDraw>()) element.Redraw();
        return this;
    }

    public GuiElement GetElement(string key) => Elements.GetValueOrDefault(key);
}

public class IGuiAPI {
    public readonly List<HudElement> Dialogs = new();
    public void RegisterDialog(HudElement dialog) => Dialogs.Add(dialog);
    /// <summary>
    /// Both arguments are ignored here, while the game uses them for the dialog's name and bounds.
    /// </summary>
    public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new();
}

public abstract class HudElement(ICoreClientAPI capi) {
    protected ICoreClientAPI capi = capi;
    bool opened;

    public GuiComposer SingleComposer;
    public virtual bool Focusable => true;
    public virtual string ToggleKeyCombinationCode => null;
    public virtual bool ShouldReceiveKeyboardEvents() => true;
    public virtual bool ShouldReceiveMouseEvents() => true;
    public virtual void OnOwnPlayerDataReceived() { }

    public bool IsOpened() => opened;
    public bool TryOpen() => Toggle(true);
    public bool TryClose() => Toggle(false);

    bool Toggle(bool open) {
        if (opened == open) return false;
        opened = open;
        capi.World.Event($"{GetType().Name} {(open ? "opened" : "closed")}");
        return true;
    }
}

public class ICoreClientAPI : ICoreAPI {
    public IClientNetworkAPI Network = new();
    public IEventAPI Event;
    public IInputAPI Input = new();
    public IGuiAPI Gui = new();
    public new IClientWorldAccessor World => (IClientWorldAccessor)base.World;

    /// <summary>
    /// Only prints an event line; the game shows the error on screen.
    /// </summary>
    public void TriggerIngameError(object sender, string errorCode, string text) => World.Event($"error {errorCode}: {text}");
}
