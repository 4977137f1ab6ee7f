using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CleanCombat;

// The icons beside enemy health bars: one per status a character has, and one while it's staggered.
// Not to be confused with the Plugin.StatusIcons setting, which turns them on and off.
internal static class StatusIcons
{
	private const int Stagger = -1;
	private const float Gap = 2f;
	private static readonly Color Dark = new(0f, 0f, 0f, 0.6f);
	private static readonly Color Gold = new(1f, 0.8f, 0.2f);

	private static readonly (Fx Group, Color Colour)[] Colours =
	{
		(Fx.Fire, new Color(1f, 0.5f, 0f)), (Fx.Poison, new Color(0.3f, 0.8f, 0.2f)),
		(Fx.Frost, new Color(0.3f, 0.6f, 1f)), (Fx.Lightning, new Color(0.6f, 0.3f, 1f)),
		(Fx.Spirit, Color.white),
	};

	// Sprite and colour by status group, and the stagger icon's.
	private static readonly Dictionary<int, (Sprite? Sprite, Color Colour)> Styles = new();
	private static readonly List<(ZNetView View, int Bits)> Tracked = new();
	private static readonly Dictionary<GameObject, (string Layout, List<GameObject> Icons, List<Image?> Clocks)> Shown = new();

	internal static void Build(ObjectDB db)
	{
		Styles.Clear();
		foreach ((Fx group, Color colour) in Colours)
			Styles[(int)group] = (db.m_StatusEffects.FirstOrDefault(se => Registry.StatusGroup(se) == group)?.m_icon, colour);
		Styles[Stagger] = (StaggerSprite(), Gold);
	}

	// A networked status-effect object; on a creature another player runs, it shows while attached to it.
	internal static void Track(ZNetView view, int statusBits) => Tracked.Add((view, statusBits));

	internal static void Update(IDictionary huds)
	{
		Tracked.RemoveAll(tracked => tracked.View == null);
		foreach (GameObject gone in Shown.Keys.Where(gui => gui == null).ToList())
			Shown.Remove(gone);

		bool on = Plugin.IsOn(Plugin.StatusIcons);
		foreach (DictionaryEntry entry in huds)
		{
			if (entry.Key is Character character && entry.Value is EnemyHud.HudData hud && hud.m_gui != null)
				Show(hud, on ? Wanted(character) : new List<(int, float?)>());
		}
	}

	// The icons a character shows, each with the share of its time gone where that is known:
	// the status effects of a creature this game runs, else the tracked objects attached to it.
	private static List<(int Key, float? Gone)> Wanted(Character character)
	{
		List<(int Key, float? Gone)> wanted = new();
		void Add(int key, float? gone)
		{
			if (key != 0 && !wanted.Exists(icon => icon.Key == key))
				wanted.Add((key, Plugin.StatusClock.Value ? gone : null));
		}

		if (character.IsOwner())
		{
			foreach (StatusEffect se in character.GetSEMan().GetStatusEffects())
				Add((int)Registry.StatusGroup(se), se.m_ttl > 0f ? Math.Min(1f, se.m_time / se.m_ttl) : null);
		}
		else
		{
			foreach ((ZNetView view, int bits) in Tracked.Where(tracked => tracked.View.transform.IsChildOf(character.transform)))
			{
				foreach ((Fx group, _) in Colours)
					Add(bits & (int)group, null);
			}
		}

		if (Plugin.StaggerIcon.Value && character.IsStaggering())
			Add(Stagger, Math.Min(1f, character.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).normalizedTime));
		return wanted;
	}

	// A row beside the health bar, built anew when its icons or their settings change; else only the clocks move.
	private static void Show(EnemyHud.HudData hud, List<(int Key, float? Gone)> wanted)
	{
		float size = 32f * Plugin.StatusIconSize.Value / 100f;
		bool border = Plugin.StatusIconBorder.Value;
		string layout = $"{size} {border}:" + string.Join(",", wanted.Select(icon => $"{icon.Key} {icon.Gone.HasValue}"));
		if (!Shown.TryGetValue(hud.m_gui, out var row) || row.Layout != layout)
		{
			foreach (GameObject icon in row.Icons ?? new List<GameObject>())
				Object.Destroy(icon);
			row = (layout, new List<GameObject>(), new List<Image?>());
			RectTransform bar = (RectTransform)hud.m_healthRoot.transform;
			float x = bar.anchoredPosition.x + bar.sizeDelta.x / 2f + Gap + size / 2f;
			for (int i = 0; i < wanted.Count; i++)
			{
				(GameObject icon, Image? clock) = Icon(hud.m_gui.transform, wanted[i].Key, size, border, wanted[i].Gone.HasValue);
				((RectTransform)icon.transform).anchoredPosition = new Vector2(x + i * (size + Gap), bar.anchoredPosition.y);
				row.Icons.Add(icon);
				row.Clocks.Add(clock);
			}
			Shown[hud.m_gui] = row;
		}

		for (int i = 0; i < wanted.Count; i++)
		{
			if (row.Clocks[i] is Image clock)
				clock.fillAmount = wanted[i].Gone ?? 0f;
		}
	}

	// From back to front: the frame in the status's colour and the dark backing, the icon, and the
	// clock, dark over the share of time gone, clockwise from 12 o'clock.
	private static (GameObject Icon, Image? Clock) Icon(Transform parent, int key, float size, bool border, bool clock)
	{
		(Sprite? sprite, Color colour) = Styles.TryGetValue(key, out var style) ? style : (null, Color.white);
		GameObject icon = new(key == Stagger ? "Stagger" : ((Fx)key).ToString(), typeof(RectTransform));
		icon.transform.SetParent(parent);
		((RectTransform)icon.transform).sizeDelta = new Vector2(size, size);
		if (border)
		{
			AddImage(icon, "Frame", size + 2f * Gap, colour);
			AddImage(icon, "Backing", size + Gap, Dark);
		}
		AddImage(icon, "Icon", size, Color.white).sprite = sprite;
		if (!clock)
			return (icon, null);

		Image overlay = AddImage(icon, "Clock", size, Dark);
		overlay.type = Image.Type.Filled;
		overlay.fillMethod = Image.FillMethod.Radial360;
		overlay.fillOrigin = (int)Image.Origin360.Top;
		overlay.fillClockwise = true;
		return (icon, overlay);
	}

	private static Image AddImage(GameObject icon, string name, float size, Color colour)
	{
		GameObject child = new(name, typeof(RectTransform), typeof(Image));
		child.transform.SetParent(icon.transform);
		((RectTransform)child.transform).sizeDelta = new Vector2(size, size);
		Image image = child.GetComponent<Image>();
		image.color = colour;
		return image;
	}

	// A white eight-pointed burst in a gold frame.
	private static Sprite StaggerSprite()
	{
		const int size = 32;
		Texture2D texture = new(size, size);
		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				float dx = x - (size - 1) / 2f, dy = y - (size - 1) / 2f;
				float reach = 4f + 9f * MathF.Pow(MathF.Abs(MathF.Cos(4f * MathF.Atan2(dy, dx))), 8f);
				bool frame = Math.Min(Math.Min(x, y), Math.Min(size - 1 - x, size - 1 - y)) < 2;
				texture.SetPixel(x, y, frame ? Gold : MathF.Sqrt(dx * dx + dy * dy) < reach ? Color.white : Color.clear);
			}
		}
		texture.Apply();
		return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
	}
}
