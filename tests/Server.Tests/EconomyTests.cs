/*
 * Drives banners, beds, the stockpile, inventories and recipe limits through TestWorld's Process
 * and Set, then decodes what the RecordingNetwork caught. Owner(n) connects a fresh player per
 * test and remembers it so Dispose can disconnect it, and Dispose also takes the recorder off the
 * network. network.Last(id, type) gives the latest message of a type, and LastStockpile and
 * LastGrabbed decode its payload from byte 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BlockTypes.Builtin;
using Steamworks;
using Welremex;
using Welremex.JSON;
using Xunit;
using static Server.Tests.TestWorld;

namespace Server.Tests {
	/// <summary>
	/// Banners, beds, the stockpile, inventories, recipes and their limits on a started world, with
	/// the sent messages recorded. Each test uses its own owner, as stockpiles and limits stay.
	/// </summary>
	public class EconomyTests : IDisposable {
		readonly RecordingNetwork network = new RecordingNetwork();
		/// <summary>
		/// Only the players this test connected; xUnit makes a new instance per test.
		/// </summary>
		readonly List<NetworkID> connected = new List<NetworkID>();

		public EconomyTests() {
			EnsureStarted();
			ChatCommands.CommandManager.Initialize();
			SetNetwork(network);
		}

		/// <summary> Disconnects the test's players, so no other test's chunks unload for being far from them. </summary>
		public void Dispose() {
			foreach (NetworkID id in connected) {
				Players.Disconnect(id);
			}
			SetNetwork(null);
		}

		/// <summary> A connected player of its own for each test. </summary>
		NetworkID Owner(int n) {
			// IDs run from 0x0110000100000500 upward, so Owner(7) is ...507; n must differ per
			// test and stay below 0x100 to keep clear of ...600, the loaded player in the save
			// test.
			NetworkID id = new NetworkID(new CSteamID(0x0110000100000500UL + (ulong)n));
			Players.Connect(id);
			connected.Add(id);
			return id;
		}

		/// <summary> The stacks of the last stockpile update sent to id. </summary>
		List<InventoryItem> LastStockpile(NetworkID id) {
			var items = new List<InventoryItem>();
			// The payload holds an S32 stack count, then that many stacks, each read by
			// InventoryItem's reader constructor.
			using (ByteReader reader = ByteReader.Get(network.Last(id, (ushort)ClientMessageType.StockpileUpdate), 2)) {
				int count = reader.ReadS32();
				for (int i = 0; i < count; i++) {
					items.Add(new InventoryItem(reader));
				}
			}
			return items;
		}

		InventoryItem LastGrabbed(NetworkID id) {
			using (ByteReader reader = ByteReader.Get(network.Last(id, (ushort)ClientMessageType.SetGrabbingItems), 2)) {
				return new InventoryItem(reader);
			}
		}

		[Fact]
		public void ABannerIsTrackedAndItsPositionSentUntilRemoved() {
			NetworkID owner = Owner(1);
			Vector3Int position = new Vector3Int(5000, 400, 5000);
			Players.GetPlayer(owner).Position = position.VectorD; // chunks load near a player
			Load(position);
			// Placing with an owner records the banner under that owner and sends a BANNER_UPDATE
			// carrying its position.
			Set(position, Index("banner"), owner);
			Assert.Equal(position, BannerTracker.Get(owner).KeyLocation);
			using (ByteReader reader = ByteReader.Get(network.Last(owner, (ushort)ColonyChangeMessageType.BANNER_UPDATE), 2)) {
				Assert.Equal(position, reader.ReadVector3Int());
			}

			Set(position, 0, owner);
			Assert.Null(BannerTracker.Get(owner));
			using (ByteReader reader = ByteReader.Get(network.Last(owner, (ushort)ColonyChangeMessageType.BANNER_UPDATE), 2)) {
				// After removal the update carries invalidPos, not the old position.
				Assert.Equal(Vector3Int.invalidPos, reader.ReadVector3Int());
			}

			// Placed over stone (a type without handlers), it is tracked too.
			Set(position, Index("stone"), owner);
			Set(position, Index("banner"), owner);
			Assert.Equal(position, BannerTracker.Get(owner).KeyLocation);
			// Removed again so the banner does not stay tracked in the shared world.
			Set(position, 0, owner);
		}

		[Fact]
		public void StockpileAddThenGrabLeavesTheRestAndSendsIt() {
			NetworkID owner = Owner(2);
			ushort stone = Index("stone");
			// Payload: the ushort type, then an int amount of 30; a plain add sends an empty
			// grabbed item back.
			Process(owner, ServerMessageType.StockpileAddItems, (b) => { b.Write(stone); b.Write(30); });
			Assert.Equal(InventoryItem.Empty, LastGrabbed(owner));
			Stockpile.SendDirtyStockpiles();
			List<InventoryItem> sent = LastStockpile(owner);
			// The pile may hold other stacks too, so stone's position is looked up and then used
			// as the grab index.
			int index = sent.FindIndex((item) => item.Type == stone);
			Assert.Equal(new InventoryItem(stone, 30), sent[index]);

			Process(owner, ServerMessageType.StockpileGrabIndex, (b) => { b.Write(index); b.Write(12); });
			// Grabbing 12 of 30 sends 12 as grabbed and leaves 18.
			Assert.Equal(new InventoryItem(stone, 12), LastGrabbed(owner));
			Assert.Equal(18, Stockpile.GetStockPile(owner).AmountContained(stone));
			Stockpile.SendDirtyStockpiles();
			Assert.Equal(new InventoryItem(stone, 18), LastStockpile(owner)[index]);

			// Adding with a callback: the client drags the second item afterwards.
			Process(owner, ServerMessageType.StockpileAddItemsWithCallback, (b) => {
				new InventoryItem(stone, 2).ToBytes(b);
				new InventoryItem(stone, 5).ToBytes(b);
			});
			// Only the first item is added, 18 + 2 = 20; the second, 5, comes back as grabbed.
			Assert.Equal(new InventoryItem(stone, 5), LastGrabbed(owner));
			Assert.Equal(20, Stockpile.GetStockPile(owner).AmountContained(stone));
		}

		[Fact]
		public void PlacingABedRaisesTheBedCountSentToItsOwner() {
			NetworkID owner = Owner(3);
			Vector3Int head = new Vector3Int(5032, 400, 5000);
			Players.GetPlayer(owner).Position = head.VectorD;
			Load(head);
			Set(head, BuiltinBlocks.BedHeadXP, owner);
			// A head facing +x places its end one block further along x.
			Assert.Equal(BuiltinBlocks.BedEndXN, TypeAt(head.Add(1, 0, 0)));
			Assert.Equal(1, BedBlockTracker.GetCount(owner));
			// Message 19 carries the owner's bed count as an S32 at byte 2.
			Assert.Equal(1, BitConverter.ToInt32(network.Last(owner, 19), 2));

			// A bed put in a crate's place is the bed tracker's.
			Vector3Int crate = head.Add(0, 0, 2);
			Set(crate, Index("crate"), owner);
			Set(crate, BuiltinBlocks.BedHeadXP, owner);
			// Replacing the crate makes a second bed counted for the owner.
			Assert.Equal(2, BedBlockTracker.GetCount(owner));
		}

		[Fact]
		public void EachRecipeFileIsReadAndItsLimitsSent() {
			NetworkID owner = Owner(4);
			// Of the crafting recipes only those NPCs craft are sent; baking comes last, to be read below.
			var kinds = new (string file, Recipe[] recipes, int sent, ServerMessageType request)[] {
				("crafting", RecipeCraftingStatic.AllRecipes, Array.FindAll(RecipeCraftingStatic.AllRecipes, (r) => r.CanNPCCraft).Length, ServerMessageType.RequestCraftingLimits),
				("craftingsmelting", RecipeSmelting.AllRecipes, RecipeSmelting.AllRecipes.Length, ServerMessageType.RequestSmeltingLimits),
				("craftingminting", RecipeMinting.AllRecipes, RecipeMinting.AllRecipes.Length, ServerMessageType.RequestMintingLimits),
				("craftingshopping", RecipeShopping.AllRecipes, RecipeShopping.AllRecipes.Length, ServerMessageType.RequestShoppingLimits),
				("craftingbaking", RecipeBaking.AllRecipes, RecipeBaking.AllRecipes.Length, ServerMessageType.RequestBakingLimits),
			};
			foreach (var kind in kinds) {
				// Every top-level entry of each recipe file became a recipe.
				Assert.Equal(JSON.Deserialize("gamedata/" + kind.file + ".json").ChildCount, kind.recipes.Length);
				Process(owner, kind.request, (b) => { });
				// Message 23 holds, at byte 2, how many recipes were sent.
				Assert.Equal(kind.sent, BitConverter.ToInt32(network.Last(owner, 23), 2));
			}

			// Baking: wheat 3 gives bread 1, at the default limit.
			using (ByteReader reader = ByteReader.Get(network.Last(owner, 23), 6)) {
				Assert.Equal(1, reader.ReadS32());
				Assert.Equal(new InventoryItem(Index("wheat"), 3), new InventoryItem(reader));
				Assert.Equal(1, reader.ReadS32());
				Assert.Equal(new InventoryItem(Index("bread"), 1), new InventoryItem(reader));
				Assert.Equal(ItemTypesServer.GetLimit(Index("bread")), reader.ReadS32());
			}
		}

		[Fact]
		public void LimitCommandsSetReportAndResetALimit() {
			NetworkID owner = Owner(5);
			ushort bread = Index("bread");
			int def = ItemTypesServer.GetLimit(bread);
			Assert.True(ChatCommands.CommandManager.TryDoCommand(owner, "/setlimit bread 25"));
			Assert.Equal(25, RecipeLimits.GetLimit(owner, bread));
			Assert.True(ChatCommands.CommandManager.TryDoCommand(owner, "/getlimit bread"));
			Assert.True(ChatCommands.CommandManager.TryDoCommand(owner, "/resetlimit bread"));
			Assert.Equal(def, RecipeLimits.GetLimit(owner, bread));
			// Exactly these three lines, in order, so set, get and reset each send one chat line
			// to the owner.
			Assert.Equal(new[] {
				string.Format("Set limit of [bread] from {0} to 25 items", def),
				string.Format("NPC crafting limit of [bread]: 25 (default:{0})", def),
				string.Format("Resetted limit of [bread] from 25 to {0}", def),
			}, network.ChatTo(owner));
		}

		[Fact]
		public void ShouldBeMadeAndCanBeMadeAtAndAroundALimit() {
			NetworkID owner = Owner(6);
			ushort stone = Index("stone");
			ushort torch = Index("torch");
			JSONNode requires = new JSONNode(NodeType.Array);
			requires.Add(new InventoryItem(stone, 3));
			JSONNode results = new JSONNode(NodeType.Array);
			results.Add(new InventoryItem(torch, 4));
			// One craft takes 3 stone and gives 4 torches.
			Recipe recipe = new Recipe(new JSONNode(NodeType.Object).SetChild("requires", requires).SetChild("results", results));
			Stockpile pile = Stockpile.GetStockPile(owner);
			RecipeLimits.SetLimit(owner, torch, 10);

			pile.Add(torch, 3);
			Assert.Equal(2, recipe.ShouldBeMade(pile)); // 7 short, 4 a craft
			pile.Add(torch, 7);
			Assert.Equal(0, recipe.ShouldBeMade(pile)); // at the limit

			pile.Add(stone, 2);
			// CanBeMade counts whole crafts from the stone alone, ignoring the limit already
			// reached: 2 stone gives 0, 3 gives 1, 7 gives 2.
			Assert.Equal(0, recipe.CanBeMade(pile));
			pile.Add(stone, 1);
			Assert.Equal(1, recipe.CanBeMade(pile));
			pile.Add(stone, 4);
			Assert.Equal(2, recipe.CanBeMade(pile));
		}

		[Fact]
		public void StockpileAndInventorySurviveSaveAndLoad() {
			NetworkID saved = Owner(7);
			ushort stone = Index("stone");
			ushort torch = Index("torch");
			Stockpile.GetStockPile(saved).Add(stone, 11);
			using (ByteBuilder builder = ByteBuilder.Get()) {
				// Inventory payload: slot count 2, then a stack of 3 torches and an empty slot.
				builder.Write(2);
				new InventoryItem(torch, 3).ToBytes(builder);
				InventoryItem.Empty.ToBytes(builder);
				using (ByteReader reader = ByteReader.Get(builder.ToArray(), 0)) {
					Inventory.Update(saved, reader);
				}
			}

			// A saver of its own world folder, so loading reads only this file; renamed to an
			// unknown player, it loads as that player.
			string world = "economysaving";
			string players = "gamedata/savegames/" + world + "/players/";
			if (Directory.Exists(players)) {
				Directory.Delete(players, true);
			}
			Directory.CreateDirectory(players);
			// The constructor is skipped, so only the private worldName set here is filled in;
			// other fields stay at defaults.
			FileSaver saver = (FileSaver)RuntimeHelpers.GetUninitializedObject(typeof(FileSaver));
			typeof(FileSaver).GetField("worldName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(saver, world);
			saver.SaveData(Players.GetPlayer(saved));
			ulong loadedSteamID = 0x0110000100000600UL;
			// SaveData wrote players/<steam id>.json; renaming it to ...600 loads the data as a
			// player with no data of its own.
			File.Move(players + saved.steamID.m_SteamID + ".json", players + loadedSteamID + ".json");
			File.WriteAllText(players + "Player.json", "{ \"position\": "); // a broken file beside it (cut off) is skipped
			// The private loader reads the players folder into memory, so the folder can be
			// deleted before the checks.
			typeof(FileSaver).GetMethod("InitializePlayerData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(saver, null);
			Directory.Delete("gamedata/savegames/" + world, true);

			NetworkID loaded = new NetworkID(new CSteamID(loadedSteamID));
			Stockpile pile;
			Assert.True(Stockpile.TryGetStockpile(loaded, out pile));
			Assert.Equal(11, pile.AmountContained(stone));
			// Whatever bread the saved pile holds, which this test never added, comes through too.
			Assert.Equal(Stockpile.GetStockPile(saved).AmountContained(Index("bread")), pile.AmountContained(Index("bread")));
			byte[] expected = Inventory.GetBytes(saved);
			Assert.Equal(expected, Inventory.GetBytes(loaded));
			// The slot count at byte 2 shows both slots survived, the empty one included.
			Assert.Equal(2, BitConverter.ToInt32(expected, 2));
		}
	}
}
