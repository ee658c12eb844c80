/*
 * Mirrors the vanilla perk status icons as visor sprites and hides the stock perk row in their
 * place. ClaimStock wraps the stock row and hooks Tick to willRenderCanvases, and
 * ReleaseOtherStock unhooks it. Tick holds the stock claim on every call but runs the follow body
 * at most once per frame. Follow rediscovers icons when the container's child count changes, asks
 * VisorPerkRowModel for each icon's slot, and places, shows or hides the matching sprite. Measure
 * then derives the bounding box, and ReportBox shares it with the ink and light.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;

namespace SYVADEX.Themes.Immersive
{
	internal sealed class VisorFramePerkAttachment : VisorFrameAttachment, IVisorInkUser
	{
		const float Reach = 17.45f; // an icon's bound reaches this far from its center
		const float RegionMargin = 8f; // the light rectangle grows by this on every side

		readonly UnityEngine.RectTransform _icons;
		/// <summary>
		/// List order follows the container's child order from the last discovery. _shown and _x
		/// are kept at the same length.
		/// </summary>
		List<Icon> _list = new List<Icon>(2);
		StockRow _stock;
		UnityEngine.RectTransform _row;
		VisorHudLight _light;
		VisorInk _visorInk;
		bool[] _shown = new bool[0];
		float[] _x = new float[0];
		UnityEngine.Vector2 _offset;
		/// <summary>
		/// Starts at -1 so the first Follow always runs Discover, since a real child count is never
		/// negative.
		/// </summary>
		int _children = -1;
		int _shownCount;
		int _frame = -1; // the frame that last ran the follow body
		float _left;
		float _top;
		float _right;
		float _bottom;

		internal VisorFramePerkAttachment(UnityEngine.RectTransform icons) : base("VisorFramePerkRow") { _icons = icons; }

		// The icons container, found through either known child icon.
		internal static UnityEngine.RectTransform IconsOf(UnityEngine.Transform root)
		{
			var icon = root.Find("Icons/PerkStatus_LoneWolf") ?? root.Find("Icons/PerkStatus_BuddySystem");
			return icon != null ? icon.parent as UnityEngine.RectTransform : null;
		}

		public override void UseLight(VisorHudLight light)
		{
			_light = light;
			if (!Built)
			{
				_row = null;
				// Before a build the sprites have no row to live on, so their references are
				// dropped. Build creates them again through MakeSprite.
				for (var i = 0; i < _list.Count; i++) { _list[i].Sprite = null; }
				return;
			}

			var mat = light != null ? light.GraphicMaterial : null;
			// Once built, every listed icon has a sprite, from either Build or Discover.
			for (var i = 0; i < _list.Count; i++) { _list[i].Sprite.material = mat; }
			ReportBox();
		}

		public void UseInk(VisorInk ink)
		{
			if (!ReferenceEquals(ink, _visorInk)) { _visorInk?.Clear(this); }

			_visorInk = ink;
			ReportBox();
		}

		protected override HudSurfaceAttachment ClaimStock(UnityEngine.Transform stockRoot)
		{
			_stock = new StockRow(stockRoot);
			UnityEngine.Canvas.willRenderCanvases += Tick;
			return _stock;
		}

		protected override void ReleaseOtherStock() { UnityEngine.Canvas.willRenderCanvases -= Tick; }

		protected override void Build(UnityEngine.RectTransform root)
		{
			_row = root;
			for (var i = 0; i < _list.Count; i++) { MakeSprite(_list[i]); }

			_shownCount = 0;
		}

		protected override void ShowsChanged() { ReportBox(); }

		void Tick()
		{
			// The hold runs on every canvas render call, even when a frame calls it more than
			// once; only the code after the guard is limited to one run per frame.
			_stock.Hold();
			var tick = UnityEngine.Time.frameCount;
			if (tick == _frame || !Built) return;

			_frame = tick;
			var show = VisorPerkRowModel.Draws(_icons != null, ImmersiveSurfaces.Live.Carries(HudSurface.Vitals));
			if (show) Follow();

			// When the row should not draw, the group alpha is forced to 0, even though the
			// sprites keep their shown state.
			SetGroupAlpha(show ? VitalsAlpha() : 0f);
		}

		// A changed child count rediscovers the icons; each shown icon is placed at its slot and re-placed when the slot or the
		// container's offset moves.
		void Follow()
		{
			var rebuilt = false;
			if (_icons.childCount != _children) { Discover(); rebuilt = true; }

			var count = _list.Count;
			for (var i = 0; i < count; i++)
			{
				var image = _list[i].Image;
				var shown = image != null && image.gameObject.activeInHierarchy && image.sprite != null;
				_shown[i] = shown;
				// The x positions of hidden icons are zeroed so the slot model only gets positions
				// for icons it can place.
				_x[i] = shown ? image.rectTransform.anchoredPosition.x : 0f;
			}

			var offset = _icons.anchoredPosition;
			var moved = offset != _offset;
			_offset = offset;
			for (var i = 0; i < count; i++)
			{
				var icon = _list[i];
				var slot = VisorPerkRowModel.Slot(i, _shown, _x, count);
				if (slot < 0)
				{
					if (icon.Slot >= 0)
					{
						Show(icon.Sprite, false);
						icon.Slot = -1;
						rebuilt = true;
					}

					continue;
				}

				// The sprite image is refreshed every pass for each placed icon, so a changed perk
				// sprite shows even when the slot stays the same.
				icon.Sprite.Set(icon.Image.sprite, 28.5f, -VisorVitalsTexts.Lean);
				// Placement is skipped unless the icon's slot changed or the container moved; a
				// newly shown icon always has Slot -1, so it is placed.
				if (slot == icon.Slot && !moved) { continue; }

				VisorPerkRowModel.Place(slot, offset.x, offset.y, -22f, out icon.X, out icon.Y);
				icon.Sprite.Place(icon.X, icon.Y);
				if (icon.Slot < 0) { Show(icon.Sprite, true); }

				icon.Slot = slot;
				rebuilt = true;
			}

			// The box is measured again only when an icon appeared, moved, vanished or was
			// rediscovered.
			if (rebuilt) { Measure(); }
		}

		// One discovery round over the container's current children: an image a known icon already carries keeps that icon and its
		// sprite; new images get a new icon, and the sprites of icons no longer present are destroyed.
		void Discover()
		{
			_children = _icons.childCount;
			var next = new List<Icon>(_children);
			for (var c = 0; c < _children; c++)
			{
				var image = _icons.GetChild(c).GetComponent<UnityEngine.UI.Image>();
				if (image == null) { continue; }

				// Each matched icon is removed from the old list, so once the loop ends the old
				// list holds only icons whose images have left the container.
				var kept = _list.FindIndex(seen => seen.Image == image);
				Icon icon;
				if (kept >= 0)
				{
					icon = _list[kept];
					_list.RemoveAt(kept);
				}
				else
				{
					icon = new Icon(image);
					MakeSprite(icon);
				}

				next.Add(icon);
			}

			for (var i = 0; i < _list.Count; i++)
			{
				if (_list[i].Sprite != null) { UnityEngine.Object.DestroyImmediate(_list[i].Sprite.gameObject); }
			}

			_list = next;
			// Fresh arrays are sized to the new list because Follow indexes them by icon position.
			_shown = new bool[next.Count];
			_x = new float[next.Count];
		}

		void MakeSprite(Icon icon)
		{
			var sprite = VisorFrameSprite.Create(_row, "PerkIcon", true, true);
			sprite.color = VisorFrameSpriteInk.Tint(0.8f);
			sprite.material = _light != null ? _light.GraphicMaterial : null;
			Show(sprite, false);
			icon.Sprite = sprite;
			// Slot -1 marks the sprite as unplaced, so the next Follow that gets a slot for it
			// will place it and show it.
			icon.Slot = -1;
		}

		void Measure()
		{
			var minX = float.MaxValue;
			var minY = float.MaxValue;
			var maxX = float.MinValue;
			var maxY = float.MinValue;
			_shownCount = 0;
			for (var i = 0; i < _list.Count; i++)
			{
				var icon = _list[i];
				if (icon.Slot < 0) { continue; }

				_shownCount++;
				minX = UnityEngine.Mathf.Min(minX, icon.X);
				maxX = UnityEngine.Mathf.Max(maxX, icon.X);
				minY = UnityEngine.Mathf.Min(minY, icon.Y);
				maxY = UnityEngine.Mathf.Max(maxY, icon.Y);
			}

			// With icon centers at X 10 and 40 and Y -22, the box runs from -7.45 to 57.45 across
			// and from -39.45 to -4.55 down. With no icon placed, the extremes stay unset, but
			// ReportBox returns early because _shownCount is 0.
			_left = minX - Reach;
			_top = minY - Reach;
			_right = maxX + Reach;
			_bottom = maxY + Reach;
			ReportBox();
		}

		void ReportBox()
		{
			if (!Built || _shownCount == 0)
			{
				_visorInk?.Clear(this);
				_light?.Uncover(this);
				return;
			}

			if (Shows) { _visorInk?.Report(this, _left, _top, _right, _bottom); }
			else { _visorInk?.Clear(this); }

			_light?.Cover(this, _left - RegionMargin, _top - RegionMargin, _right + RegionMargin, _bottom + RegionMargin);
		}

		static void Show(VisorFrameSprite sprite, bool shown)
		{
			var renderer = sprite.canvasRenderer;
			// Returns when the cull flag already matches the wanted state. For example, showing a
			// sprite whose cull is false is a no-op.
			if (renderer.cull != shown) { return; }

			renderer.cull = !shown;
			if (shown) { sprite.OnCullingChanged(); }
		}

		static float VitalsAlpha()
		{
			// The prefab layer group's alpha wins. Without that group, the intended vanilla alpha
			// of the player info is scaled by the HUD opacity.
			var prefab = GameplayHudHost.PrefabLayerGroup(HudSurface.Vitals);
			if (prefab != null) { return prefab.alpha; }

			var info = HUDManager.Instance;
			return HudOpacity.Apply(VanillaHudElementAlpha.Intended(info != null ? info.PlayerInfo : null, 1f));
		}

		// The stock perk row's claim: hidden through a hide-only renderer, with its alpha restored from the vanilla vitals group
		// when the hide state says it is owed.
		sealed class StockRow : HudSurfaceAttachment
		{
			/// <summary>
			/// Shared by every StockRow. It hides the stock only while the model says so for
			/// whether the live surfaces carry vitals.
			/// </summary>
			static readonly HudHideOnlyRenderer Claim = new HudHideOnlyRenderer(() => VisorPerkRowModel.HidesStock(ImmersiveSurfaces.Live.Carries(HudSurface.Vitals)));

			readonly HudSurfaceAttachment _claim;
			readonly HudPrefabAttachment _held;
			readonly UnityEngine.CanvasGroup _group;
			bool _hid;
			bool _owed;

			internal StockRow(UnityEngine.Transform root)
			{
				_claim = Claim.Attach(root);
				_held = _claim as HudPrefabAttachment;
				_group = root.GetComponent<UnityEngine.CanvasGroup>();
				// Seeds the previous hide state, so the first Track sees a real transition rather
				// than a default false.
				_hid = HudHideOnlyRenderer.Hides(_claim);
			}

			internal void Hold() { _held?.HoldStock(); Track(HudHideOnlyRenderer.Hides(_claim)); }
			public override void Refresh() { _claim.Refresh(); Track(HudHideOnlyRenderer.Hides(_claim)); }
			/// <summary>
			/// After disposal the claim no longer hides, so Track gets false and any owed alpha can
			/// be restored.
			/// </summary>
			public override void Dispose() { _claim.Dispose(); Track(false); }

			void Track(bool hides)
			{
				_owed = VisorPerkRowModel.OwesStockAlpha(_owed, _hid, hides);
				_hid = hides;
				// When suppressed, or when there is no group, the debt stays set and a later Hold,
				// Refresh or Dispose tries again.
				if (!_owed || _group == null || HudSuppressionRegistry.IsSuppressed(_group)) return;

				_owed = false;
				var info = HUDManager.Instance;
				var vitals = info != null && info.PlayerInfo != null ? info.PlayerInfo.canvasGroup : null;
				// The stock row takes the vanilla vitals group's alpha, or falls back to full
				// opacity when that group cannot be found.
				_group.alpha = vitals != null ? vitals.alpha : 1f;
			}
		}

		// One perk: the vanilla icon image and the sprite drawn for it.
		sealed class Icon
		{
			readonly UnityEngine.UI.Image _image;

			internal VisorFrameSprite Sprite;
			internal float X;
			internal float Y;
			internal int Slot = -1;

			internal Icon(UnityEngine.UI.Image image) { _image = image; }
			internal UnityEngine.UI.Image Image => _image;
		}
	}
}
