using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;
using Piece = BraneNo.Core.Transmog.Piece;

namespace BraneNo.Core
{
	// A tint for one outfit piece.
	//
	// Hue is in degrees, wrapped to -180..179; saturation and brightness are in -100..100. Positive
	// saturation and brightness move toward the maximum, negative ones toward zero.
	internal struct DyeValue
	{
		public int Hue;
		public int Saturation;
		public int Brightness;

		public bool IsNeutral { get { return this.Hue == 0 && this.Saturation == 0 && this.Brightness == 0; } }

		public override string ToString()
		{
			return this.Hue.ToString() + "," + this.Saturation.ToString() + "," + this.Brightness.ToString();
		}

		/// <summary>
		/// Malformed input never throws: a wrong part count leaves all three at zero, and a part
		/// that fails to parse stays zero while the others still count.
		/// </summary>
		internal static DyeValue Parse( string raw )
		{
			DyeValue value = new DyeValue();
			string[] parts = raw.Split( new char[] { ',' } );
			if( parts.Length == 3 )
			{
				int.TryParse( parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.Hue );
				int.TryParse( parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.Saturation );
				int.TryParse( parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.Brightness );
			}
			return value.Clamped();
		}

		internal DyeValue Clamped()
		{
			// Wraps into -180..179 for any int, including negatives: 190 gives -170, -190 gives
			// 170, 180 gives -180. The extra +360 keeps C#'s negative remainder out of range.
			int hue = ( ( this.Hue + 180 ) % 360 + 360 ) % 360 - 180;
			return new DyeValue
			{
				Hue = hue,
				Saturation = Mathf.Clamp( this.Saturation, -100, 100 ),
				Brightness = Mathf.Clamp( this.Brightness, -100, 100 ),
			};
		}
	}

	internal static class Dye
	{
		// The custom data key that holds the dyes of one equipment set.
		private static string Key( int set )
		{
			return "BraneNo.Dye." + set.ToString();
		}

		internal static DyeValue Get( Player player, Piece piece )
		{
			DyeValue value;
			// A piece with no stored entry reads as the neutral dye.
			return Read( player ).TryGetValue( piece.ToString(), out value ) ? value : new DyeValue();
		}

		internal static void Set( Player player, Piece piece, DyeValue dye )
		{
			Dictionary<string, DyeValue> current = Read( player );
			// Neutral dyes are never stored, so an absent entry and an all-zero one mean the same
			// thing.
			dye = dye.Clamped();
			if( dye.IsNeutral )
			{
				current.Remove( piece.ToString() );
			}
			else
			{
				current[piece.ToString()] = dye;
			}

			// Always writes to the set active at the time of the call; this must be the same set
			// Read used above, or one set's dyes would be saved under another's key.
			int set = GearholdState.ActiveSet( player );
			if( current.Count == 0 )
			{
				// An empty set drops its key entirely instead of leaving an empty string behind.
				player.m_customData.Remove( Key( set ) );
			}
			else
			{
				// Format is "Piece=h,s,b" joined by ';', e.g. "Chest=30,-20,10;Shield=-90,0,0";
				// Read and DyeValue.Parse depend on these separators.
				player.m_customData[Key( set )] =
					string.Join( ";", current.Select( kv => kv.Key + "=" + kv.Value.ToString() ) );
			}

			DyeRenderer.Apply( player );
		}

		// The whole serialised dye of one set, stored under the same key as the edits above.
		internal static string ReadSet( Player player, int set )
		{
			string raw;
			return player.m_customData.TryGetValue( Key( set ), out raw ) ? raw : null;
		}

		internal static void WriteSet( Player player, int set, string raw )
		{
			// Both null and empty clear the set, so a round trip through ReadSet of an undyed set
			// keeps it undyed.
			if( string.IsNullOrEmpty( raw ) )
			{
				player.m_customData.Remove( Key( set ) );
			}
			else
			{
				player.m_customData[Key( set )] = raw;
			}
			// Reapplies at once, even when the written set is not the active one.
			DyeRenderer.Apply( player );
		}

		private static Dictionary<string, DyeValue> Read( Player player )
		{
			Dictionary<string, DyeValue> result = new Dictionary<string, DyeValue>();
			string raw;
			if( player.m_customData.TryGetValue( Key( GearholdState.ActiveSet( player ) ), out raw ) )
			{
				foreach( string part in raw.Split( new char[] { ';' } ) )
				{
					string[] pair = part.Split( new char[] { '=' } );
					// Entries without exactly one '=' are skipped; a repeated piece name keeps its
					// last value.
					if( pair.Length == 2 )
					{
						result[pair[0]] = DyeValue.Parse( pair[1] );
					}
				}
			}
			return result;
		}
	}

	internal static class DyeRenderer
	{
		private static readonly FieldRef<Humanoid, VisEquipment> s_vis = AccessTools.FieldRefAccess<Humanoid, VisEquipment>( "m_visEquipment" );
		private static readonly FieldRef<VisEquipment, GameObject> s_helmet = AccessTools.FieldRefAccess<VisEquipment, GameObject>( "m_helmetItemInstance" );
		private static readonly FieldRef<VisEquipment, GameObject> s_left = AccessTools.FieldRefAccess<VisEquipment, GameObject>( "m_leftItemInstance" );
		private static readonly FieldRef<VisEquipment, GameObject> s_leftBack = AccessTools.FieldRefAccess<VisEquipment, GameObject>( "m_leftBackItemInstance" );
		private static readonly FieldRef<VisEquipment, List<GameObject>> s_chest = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>( "m_chestItemInstances" );
		private static readonly FieldRef<VisEquipment, List<GameObject>> s_legs = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>( "m_legItemInstances" );
		private static readonly FieldRef<VisEquipment, List<GameObject>> s_shoulder = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>( "m_shoulderItemInstances" );
		private static readonly FieldRef<VisEquipment, int> s_chestHash = AccessTools.FieldRefAccess<VisEquipment, int>( "m_currentChestItemHash" );
		private static readonly FieldRef<VisEquipment, int> s_legHash = AccessTools.FieldRefAccess<VisEquipment, int>( "m_currentLegItemHash" );
		private static readonly FieldRef<VisEquipment, int> s_leftHash = AccessTools.FieldRefAccess<VisEquipment, int>( "m_currentLeftItemHash" );
		private static readonly FieldRef<VisEquipment, int> s_leftBackHash = AccessTools.FieldRefAccess<VisEquipment, int>( "m_currentLeftBackItemHash" );

		private static readonly int s_hue = Shader.PropertyToID( "_Hue" );
		private static readonly int s_saturation = Shader.PropertyToID( "_Saturation" );
		private static readonly int s_value = Shader.PropertyToID( "_Value" );
		private static readonly int s_chestTex = Shader.PropertyToID( "_ChestTex" );
		private static readonly int s_legsTex = Shader.PropertyToID( "_LegsTex" );
		private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();

		// The texture a piece is drawn with: for chest and legs the armour's body texture, otherwise the
		// main texture of the first material that exposes _Hue.
		internal static Texture BaseTexture( Player player, Piece piece )
		{
			VisEquipment vis = player != null ? s_vis( player ) : null;
			if( vis == null )
			{
				return null;
			}
			// Chest and legs prefer the body texture; only when the item gives none does the
			// search below over the model instances run.
			if( piece == Piece.Chest )
			{
				Texture original = OriginalBody( s_chestTex, s_chestHash( vis ) );
				if( original != null )
				{
					return original;
				}
			}
			if( piece == Piece.Legs )
			{
				Texture original = OriginalBody( s_legsTex, s_legHash( vis ) );
				if( original != null )
				{
					return original;
				}
			}

			List<GameObject> objects = new List<GameObject>();
			switch( piece )
			{
				case Piece.Helmet:
					objects.Add( s_helmet( vis ) );
					break;
				case Piece.Chest:
					if( s_chest( vis ) != null )
					{
						objects.AddRange( s_chest( vis ) );
					}
					break;
				case Piece.Legs:
					if( s_legs( vis ) != null )
					{
						objects.AddRange( s_legs( vis ) );
					}
					break;
				case Piece.Shoulder:
					if( s_shoulder( vis ) != null )
					{
						objects.AddRange( s_shoulder( vis ) );
					}
					break;
				case Piece.Shield:
					objects.Add( s_left( vis ) );
					objects.Add( s_leftBack( vis ) );
					break;
			}

			foreach( GameObject instance in objects )
			{
				if( instance == null )
				{
					continue;
				}
				foreach( Renderer renderer in instance.GetComponentsInChildren<Renderer>( true ) )
				{
					foreach( Material material in renderer.sharedMaterials )
					{
						// Same _Hue test DyeObject uses, so the texture returned is one that would
						// actually be tinted.
						if( material != null && material.HasProperty( s_hue ) && material.HasProperty( "_MainTex" ) && material.GetTexture( "_MainTex" ) != null )
						{
							return material.GetTexture( "_MainTex" );
						}
					}
				}
			}
			return null;
		}

		// The body texture an armour item supplies through its armour material.
		private static Texture OriginalBody( int textureId, int itemHash )
		{
			if( itemHash == 0 )
			{
				return null;
			}
			GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab( itemHash ) : null;
			Material skin = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial : null;
			return skin != null ? skin.GetTexture( textureId ) : null;
		}

		internal static void Apply( Player player )
		{
			VisEquipment vis = player != null ? s_vis( player ) : null;
			if( vis != null )
			{
				ApplyTo( player, vis );
			}
		}

		internal static void ApplyTo( Player player, VisEquipment vis )
		{
			DyeObject( s_helmet( vis ), Dye.Get( player, Piece.Helmet ) );
			DyeObjects( s_chest( vis ), Dye.Get( player, Piece.Chest ) );
			DyeObjects( s_legs( vis ), Dye.Get( player, Piece.Legs ) );
			DyeObjects( s_shoulder( vis ), Dye.Get( player, Piece.Shoulder ) );
			DyeValue shield = Dye.Get( player, Piece.Shield );
			// The left hand slots can also hold items that are not shields; only shields take the
			// shield dye.
			if( IsShield( s_leftHash( vis ) ) )
			{
				DyeObject( s_left( vis ), shield );
			}
			if( IsShield( s_leftBackHash( vis ) ) )
			{
				DyeObject( s_leftBack( vis ), shield );
			}

			if( vis.m_bodyModel != null )
			{
				// Renderer.material gives this renderer its own material instance, so the texture
				// swaps below do not touch other characters sharing the body material.
				Material body = vis.m_bodyModel.material;
				DyeBody( body, s_chestTex, s_chestHash( vis ), Dye.Get( player, Piece.Chest ) );
				DyeBody( body, s_legsTex, s_legHash( vis ), Dye.Get( player, Piece.Legs ) );
			}
		}

		private static bool IsShield( int hash )
		{
			GameObject item = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab( hash ) : null;
			ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
			return drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
		}

		private static void DyeObjects( List<GameObject> objects, DyeValue dye )
		{
			if( objects != null )
			{
				foreach( GameObject instance in objects )
				{
					DyeObject( instance, dye );
				}
			}
		}

		private static void DyeObject( GameObject go, DyeValue dye )
		{
			if( go == null )
			{
				return;
			}

			// Only materials that expose _Hue are tinted.
			foreach( Renderer renderer in go.GetComponentsInChildren<Renderer>( true ) )
			{
				// Other renderer kinds, such as particles, are left untouched.
				if( !( renderer is MeshRenderer || renderer is SkinnedMeshRenderer ) )
				{
					continue;
				}

				Material[] shared = renderer.sharedMaterials;
				for( int i = 0; i < shared.Length; i++ )
				{
					Material material = shared[i];
					if( material == null || !material.HasProperty( s_hue ) )
					{
						continue;
					}
					if( dye.IsNeutral )
					{
						// Clearing the block also drops any other per-renderer overrides on that
						// material slot.
						renderer.SetPropertyBlock( null, i );
						continue;
					}
					// Reads the existing block first so properties set by others on this slot
					// survive; the one shared block is reused to avoid allocating per material.
					renderer.GetPropertyBlock( s_block, i );
					s_block.SetFloat( s_hue, Scale( material.shader, "_Hue", dye.Hue / 180f, true ) );
					s_block.SetFloat( s_saturation, Scale( material.shader, "_Saturation", dye.Saturation / 100f, false ) );
					s_block.SetFloat( s_value, Scale( material.shader, "_Value", dye.Brightness / 100f, false ) );
					renderer.SetPropertyBlock( s_block, i );
				}
			}
		}

		// Maps an amount in -1..1 onto a shader slider's range: hue across half the range's width,
		// saturation and brightness toward its upper limit when positive and its lower limit when
		// negative. A shader without the property, or with it not as a range, is taken to use -1..1.
		private static float Scale( Shader shader, string property, float amount, bool hue )
		{
			int index = shader.FindPropertyIndex( property );
			Vector2 range = index >= 0 && shader.GetPropertyType( index ) == UnityEngine.Rendering.ShaderPropertyType.Range ? shader.GetPropertyRangeLimits( index ) : new Vector2( -1f, 1f );
			if( hue )
			{
				// A -1..1 hue amount covers half the slider width each way: with a range of
				// -0.5..0.5, hue 90 (amount 0.5) becomes 0.25.
				return amount * ( range.y - range.x ) / 2f;
			}
			// With range 0..2, +0.5 gives 1 and -0.5 gives 0; a lower limit of 0 means negative
			// amounts always give 0.
			return amount >= 0f ? amount * range.y : -amount * range.x;
		}

		// Chest and leg armour is also drawn through textures on the body material, so those get a
		// dyed copy of the armour's own body texture.
		private static void DyeBody( Material body, int textureId, int itemHash, DyeValue dye )
		{
			Texture original = OriginalBody( textureId, itemHash );
			if( original == null )
			{
				return;
			}

			// A neutral dye puts the original texture back.
			Texture replacement = dye.IsNeutral ? original : TextureDye.Get( original, dye );
			// Only sets the texture when it differs, so repeated applies of the same dye do not
			// reassign it.
			if( body.GetTexture( textureId ) != replacement )
			{
				body.SetTexture( textureId, replacement );
			}
		}
	}

	// Produces a dye as a coloured copy of a texture rather than as a shader-side shift. The copy's
	// hue, saturation and brightness are shifted per texel; the last few results are cached.
	internal static class TextureDye
	{
		private const int MaxSize = 1024;
		private const int CacheSize = 8;

		private static readonly List<(Texture, string, Texture2D)> s_cache = new List<(Texture, string, Texture2D)>();

		internal static Texture Get( Texture source, DyeValue dye )
		{
			// Cache hits need the same texture object and the same serialised dye; hue wrapping
			// has already been done by Clamped, so equal tints share one entry.
			string key = dye.ToString();
			foreach( (Texture from, string value, Texture2D made) entry in s_cache )
			{
				if( entry.from == source && entry.value == key && entry.made != null )
				{
					// A hit moves the entry to the end, so the first entry is the least recently used.
					s_cache.Remove( entry );
					s_cache.Add( entry );
					return entry.made;
				}
			}
			Texture2D made = Make( source, dye );
			s_cache.Add( ( source, key, made ) );
			// Least recent first: the ninth entry evicts the first, and its texture is destroyed, so a
			// caller still holding it loses it.
			if( s_cache.Count > CacheSize )
			{
				UnityEngine.Object.Destroy( s_cache[0].Item3 );
				s_cache.RemoveAt( 0 );
			}
			return made;
		}

		// A readable copy of a texture, scaled down so its longer side is at most maxSize, read back
		// through a linear RenderTexture.
		private static Texture2D ReadBack( Texture source, int maxSize, bool mipmaps )
		{
			// A 4096x2048 source with maxSize 1024 scales by 0.25 to 1024x512; smaller textures
			// keep their size, and a side is never below 1.
			float fit = Mathf.Min( 1f, (float)maxSize / Mathf.Max( source.width, source.height ) );
			int width = Mathf.Max( 1, Mathf.RoundToInt( source.width * fit ) );
			int height = Mathf.Max( 1, Mathf.RoundToInt( source.height * fit ) );
			RenderTexture target = RenderTexture.GetTemporary( width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear );
			// The active render target is saved and put back so the readback does not disturb
			// whatever was being drawn to.
			RenderTexture previous = RenderTexture.active;
			Graphics.Blit( source, target );
			RenderTexture.active = target;
			Texture2D copy = new Texture2D( width, height, TextureFormat.RGBA32, mipmaps );
			copy.ReadPixels( new Rect( 0, 0, width, height ), 0, 0 );
			RenderTexture.active = previous;
			RenderTexture.ReleaseTemporary( target );
			return copy;
		}

		private static Texture2D Make( Texture source, DyeValue dye )
		{
			Texture2D copy = ReadBack( source, MaxSize, true );
			copy.name = source.name + "_gearhold_dye";
			Color32[] pixels = copy.GetPixels32();
			// Hue here is a fraction of a turn, so 90 degrees shifts by 0.25; the floor below
			// wraps the result into 0..1, including negatives.
			float hue = dye.Hue / 360f;
			float saturation = dye.Saturation / 100f;
			float brightness = dye.Brightness / 100f;
			for( int i = 0; i < pixels.Length; i++ )
			{
				Color32 texel = pixels[i];
				// Fully transparent texels keep their original colour, since they would not show.
				if( texel.a == 0 )
				{
					continue;
				}
				Color.RGBToHSV( new Color32( texel.r, texel.g, texel.b, 255 ), out float h, out float s, out float v );
				h += hue;
				h -= Mathf.Floor( h );
				// Same rule as DyeValue: +0.5 moves s=0.4 halfway to 1, giving 0.7; -0.5 halves it
				// to 0.2.
				s = saturation >= 0f ? s + ( 1f - s ) * saturation : s * ( 1f + saturation );
				v = brightness >= 0f ? v + ( 1f - v ) * brightness : v * ( 1f + brightness );
				Color32 dyed = Color.HSVToRGB( h, s, v );
				// Scaled by the texel's own alpha rather than written over it, so faded texels take
				// less of the dye.
				Color32 mixed = Color32.Lerp( texel, dyed, texel.a / 255f );
				pixels[i] = new Color32( mixed.r, mixed.g, mixed.b, texel.a );
			}
			copy.SetPixels32( pixels );
			// Mipmaps are rebuilt, and the pixels are released from CPU memory, so the copy can no
			// longer be read back.
			copy.Apply( true, true );
			return copy;
		}

		// The average hue (as a fraction of a turn), saturation and brightness of a texture, read from
		// a small copy and cached. The hue is a circular mean. Each texel counts by its saturation, with
		// a small floor, and very dark texels count a tenth as much. Texels with alpha below half are
		// skipped; a texture with none left gives (0, 0, 0.5).
		private static readonly Dictionary<Texture, Vector3> s_dominant = new Dictionary<Texture, Vector3>();

		internal static Vector3 Dominant( Texture source )
		{
			if( s_dominant.TryGetValue( source, out Vector3 cached ) )
			{
				return cached;
			}
			Texture2D copy = ReadBack( source, 64, false );
			Color32[] pixels = copy.GetPixels32();
			// Only the pixel array is needed, so the small copy is destroyed at once.
			UnityEngine.Object.Destroy( copy );

			float cos = 0f;
			float sin = 0f;
			float saturation = 0f;
			float brightness = 0f;
			float visible = 0f;
			foreach( Color32 pixel in pixels )
			{
				if( pixel.a < 128 )
				{
					continue;
				}
				Color.RGBToHSV( pixel, out float h, out float s, out float v );
				float weight = Mathf.Max( 0.05f, s ) * ( v > 0.08f ? 1f : 0.1f );
				// Averaging angles on the circle keeps hues near 0 and 1 together: 0.95 and 0.05
				// average to 0, not 0.5.
				cos += Mathf.Cos( h * Mathf.PI * 2f ) * weight;
				sin += Mathf.Sin( h * Mathf.PI * 2f ) * weight;
				saturation += s * weight;
				brightness += v * weight;
				visible += weight;
			}
			float hue = Mathf.Atan2( sin, cos ) / ( Mathf.PI * 2f );
			if( hue < 0f )
			{
				hue += 1f;
			}
			Vector3 dominant = visible > 0f ? new Vector3( hue, saturation / visible, brightness / visible ) : new Vector3( 0f, 0f, 0.5f );
			s_dominant[source] = dominant;
			return dominant;
		}
	}
}
