/*
 * Decides how gameplay input is handled while menus are shown. KeepNative applies unless this
 * mod's scoreboard is active and the pause menu is closed. Otherwise the blocking setting picks
 * Block or Allow. Under KeepNative, gameplay UI focus follows the native value; otherwise it is
 * focused exactly when blocking.
 */
namespace CommandQueueRemastered.Core {
public static class MenuInputPolicy {
	public static bool BlocksView(GameplayInputBlocking blocking, bool commandQueueView) =>
		blocking switch {
			GameplayInputBlocking.Off => false,
			GameplayInputBlocking.CommandQueueOnly => commandQueueView,
			_ => true
		};

	public static MenuInputMode Resolve(bool ownScoreboardActive,
			GameplayInputBlocking blocking, bool commandQueueView, bool pauseMenuOpen) =>
		!ownScoreboardActive || pauseMenuOpen ? MenuInputMode.KeepNative :
			BlocksView(blocking, commandQueueView) ? MenuInputMode.Block : MenuInputMode.Allow;

	public static bool GameplayUiFocused(bool nativeFocus, MenuInputMode mode) =>
		mode == MenuInputMode.KeepNative ? nativeFocus : mode == MenuInputMode.Block;
}
}
