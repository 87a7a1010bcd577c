/*
 * Option enums for exclusive items, gameplay input blocking and menu input.
 */
namespace CommandQueueRemastered.Core
{
    public enum ExclusiveItemBehavior { Default, Automatic }
    public enum GameplayInputBlocking { On, CommandQueueOnly, Off }
    public enum MenuInputMode { KeepNative, Block, Allow }
}
