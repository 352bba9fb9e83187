/*
 * Exposes private members of the game's Inventory, Humanoid, Player, InventoryGui and
 * InventoryGrid types through Harmony field references and method delegates, all built in static
 * initializers. Field references return a ref to the field, so callers can both read and assign
 * it. The wrapper methods at the bottom fill in the game methods' extra arguments with fixed
 * values, so callers pass only the inventory, item and position they care about.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using static HarmonyLib.AccessTools;

namespace BraneNo.Core
{
	// Typed handles to the game's private fields and methods. Each one is looked up by name once and
	// then called directly as a delegate.
	internal static class Access
	{
		/// <summary>
		/// Every equipment-slot handle below has the same Humanoid-to-item shape, so this helper
		/// only varies the field name.
		/// </summary>
		private static FieldRef<Humanoid, ItemDrop.ItemData> Slot( string name )
		{
			return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>( name );
		}

		/// <summary>
		/// The overload is picked by its exact parameter list: item, three ints and a bool. The
		/// Inventory instance is passed as the delegate's first argument.
		/// </summary>
		private static readonly Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool> AddItemAtDelegate =
			AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>>(
				AccessTools.Method( typeof( Inventory ), "AddItem", new Type[] { typeof( ItemDrop.ItemData ), typeof( int ), typeof( int ), typeof( int ), typeof( bool ) } ) );

		private static readonly Action<Inventory, bool, bool> ChangedDelegate =
			AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
				AccessTools.Method( typeof( Inventory ), "Changed", new Type[] { typeof( bool ), typeof( bool ) } ) );

		private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItemDelegate =
			AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
				AccessTools.Method( typeof( InventoryGui ), "SetupDragItem", new Type[] { typeof( ItemDrop.ItemData ), typeof( Inventory ), typeof( int ) } ) );

		private static readonly Action<InventoryGrid, ItemDrop.ItemData, UITooltip> CreateItemTooltipDelegate =
			AccessTools.MethodDelegate<Action<InventoryGrid, ItemDrop.ItemData, UITooltip>>(
				AccessTools.Method( typeof( InventoryGrid ), "CreateItemTooltip", new Type[] { typeof( ItemDrop.ItemData ), typeof( UITooltip ) } ) );

		/// <summary>
		/// The ref points at the inventory's own item list, so edits through it change the
		/// inventory directly without going through AddItem.
		/// </summary>
		internal static readonly FieldRef<Inventory, List<ItemDrop.ItemData>> InventoryItems =
			AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>( "m_inventory" );

		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> RightItem = Slot( "m_rightItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = Slot( "m_leftItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem = Slot( "m_helmetItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> ChestItem = Slot( "m_chestItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> LegItem = Slot( "m_legItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem = Slot( "m_shoulderItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem = Slot( "m_utilityItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem = Slot( "m_trinketItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> AmmoItem = Slot( "m_ammoItem" );
		/// <summary>
		/// The two hidden slots are kept as separate fields from the right- and left-hand slots
		/// above.
		/// </summary>
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem = Slot( "m_hiddenRightItem" );
		internal static readonly FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem = Slot( "m_hiddenLeftItem" );

		internal static readonly FieldRef<Player, List<Player.MinorActionData>> ActionQueue =
			AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>( "m_actionQueue" );

		internal static readonly FieldRef<Player, bool> IsLoading = AccessTools.FieldRefAccess<Player, bool>( "m_isLoading" );

		internal static readonly FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
			AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>( "m_dragItem" );

		internal static readonly FieldRef<InventoryGrid, List<InventoryElement>> GridElements =
			AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>( "m_elements" );

		internal static bool AddItemAt( Inventory inventory, ItemDrop.ItemData item, int amount, int x, int y )
		{
			// The trailing flag of the game method is always passed as false here.
			return AddItemAtDelegate( inventory, item, amount, x, y, false );
		}

		internal static void Changed( Inventory inventory )
		{
			ChangedDelegate( inventory, false, false );
		}

		internal static void ClearDrag( InventoryGui gui )
		{
			// A null item and inventory with an amount of 1 leaves nothing being dragged.
			SetupDragItemDelegate( gui, null, null, 1 );
		}

		internal static void StartDrag( InventoryGui gui, ItemDrop.ItemData item, Inventory inventory )
		{
			// The drag carries the whole stack, so a stack of 20 starts a drag of 20. The item
			// must not be null, because its m_stack is read.
			SetupDragItemDelegate( gui, item, inventory, item.m_stack );
		}

		internal static void CreateItemTooltip( InventoryGrid grid, ItemDrop.ItemData item, UITooltip tooltip )
		{
			CreateItemTooltipDelegate( grid, item, tooltip );
		}
	}
}
