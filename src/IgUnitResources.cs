using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The parts of a unit's model that its scripts reach: the model itself, its anchors, its weapons,
/// its particle effects, sounds and camera shakes, found by name under the model.
/// </summary>
public class IgUnitResources
{
	/// <summary>
	/// Named points on a unit's model. Each is a child of the model named "anchor_" plus the lower
	/// case name (anchor_camera ...); a model without one uses its own transform.
	/// </summary>
	public enum Anchor
	{
		Camera,
		Actions,
		UnitInfo,
		Weapon,
		Head,
	}

	public const string charactersFolder = "Prefabs/Characters/";

	private readonly IgUnit unit;

	/// <summary>
	/// The unit's model.
	/// </summary>
	public GameObject bodyResources { get; private set; }

	public IgUnitResources(IgUnit unit, GameObject body)
	{
		this.unit = unit;
		this.bodyResources = body;
	}

	#region Model

	/// <summary>
	/// The model prefab of a stat: its resources' model, else a prefab named after the stat.
	/// </summary>
	public static string ModelPath(string statId)
	{
		IgDatabase.Stat stat = string.IsNullOrEmpty(statId) ? null : IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
		if (stat != null && stat.resources != null && !string.IsNullOrEmpty(stat.resources.model))
			return charactersFolder + stat.resources.model;
		return charactersFolder + statId;
	}

	/// <summary>
	/// A new model for the unit's stat under the unit, facing as the unit. Without a prefab the
	/// model is a blank object with an Animation component and nothing to show.
	/// </summary>
	public static GameObject CreateModel(IgUnit unit)
	{
		GameObject model = null;
		if (!string.IsNullOrEmpty(unit.statId))
			model = IgUtils.InstantiatePrefab(ModelPath(unit.statId), "body", unit.gameObject, true);
		if (model == null)
		{
			model = new GameObject("body");
			model.transform.parent = unit.transform;
			model.transform.localPosition = Vector3.zero;
			model.transform.localEulerAngles = Vector3.zero;
		}
		model.layer = unit.gameObject.layer;
		if (model.GetComponent<Animation>() == null)
			model.AddComponent<Animation>();
		return model;
	}

	/// <summary>
	/// A copy of the unit's model standing where the unit stands, on the given layer, for showing a
	/// dead unit: every material in replaceShader (all of them without one) takes shader.
	/// </summary>
	public static GameObject CreateDeadModel(IgUnit unit, int layer, Shader replaceShader, Shader shader)
	{
		GameObject source = unit.body;
		GameObject model;
		if (source != null)
			model = (GameObject)UnityEngine.Object.Instantiate(source);
		else
		{
			model = IgUtils.InstantiatePrefab(ModelPath(unit.statId), "dead_" + unit.statId);
			if (model == null)
				model = new GameObject("dead_" + unit.statId);
		}
		model.name = "dead_" + unit.statId;
		model.transform.parent = null;
		model.transform.position = unit.transform.position;
		model.transform.rotation = unit.transform.rotation;

		IgUtils.ForeachRecursively(model, o => { o.layer = layer; });
		model.SetActive(true);
		IgUtils.SetRenderableRecursively(model, true);

		if (shader != null)
		{
			foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
			{
				foreach (Material m in r.materials)
				{
					if (m != null && (replaceShader == null || m.shader == replaceShader))
						m.shader = shader;
				}
			}
		}
		return model;
	}

	/// <summary>
	/// Loads the model of a stat so that the first unit of it appears without a wait.
	/// </summary>
	public static void PreloadUnitResources(string statId)
	{
		PreloadUnitResources(statId, null);
	}

	/// <summary>
	/// With a parent, an instance of the model is kept under it as well.
	/// </summary>
	public static void PreloadUnitResources(string statId, GameObject parent)
	{
		if (string.IsNullOrEmpty(statId))
			return;
		UnityEngine.Object prefab = IgSingletonClassic<IgResources>.i.Load(ModelPath(statId));
		if (prefab == null || parent == null)
			return;
		GameObject go = (GameObject)UnityEngine.Object.Instantiate(prefab);
		go.name = statId;
		go.transform.parent = parent.transform;
		go.transform.localPosition = Vector3.zero;
	}

	#endregion

	#region Anchors

	public Transform GetAnchorTransform(Anchor anchor)
	{
		if (bodyResources == null)
			return unit.transform;
		Transform t = IgUtils.FindTransform("anchor_" + anchor.ToString().ToLower(), bodyResources.transform);
		return t != null ? t : bodyResources.transform;
	}

	#endregion

	#region Weapons

	private static string WeaponName(IgSkill.Type type)
	{
		switch (type)
		{
			case IgSkill.Type.SecondaryA: return "weapon_secondary_a";
			case IgSkill.Type.SecondaryB: return "weapon_secondary_b";
			default: return "weapon_primary";
		}
	}

	/// <summary>
	/// Shows the weapon of the skill slot (a child named weapon_primary, weapon_secondary_a or
	/// weapon_secondary_b) and hides the others.
	/// </summary>
	public void SwitchWeapon(IgSkill.Type type)
	{
		if (bodyResources == null)
			return;
		string shown = WeaponName(type);
		foreach (IgSkill.Type t in new IgSkill.Type[] { IgSkill.Type.Primary, IgSkill.Type.SecondaryA, IgSkill.Type.SecondaryB })
		{
			Transform w = IgUtils.FindTransform(WeaponName(t), bodyResources.transform);
			if (w != null)
				w.gameObject.SetActiveRecursivelySafe(WeaponName(t) == shown);
		}
	}

	/// <summary>
	/// Turns the muzzle flash of a weapon (muzzle_flash, muzzle_flash_1 ... by index) on or off.
	/// </summary>
	public void MuzzleFlash(bool show, int index)
	{
		if (bodyResources == null)
			return;
		Transform t = IgUtils.FindTransform(index == 0 ? "muzzle_flash" : "muzzle_flash_" + index, bodyResources.transform);
		if (t != null)
			t.gameObject.SetActiveRecursivelySafe(show);
	}

	#endregion

	#region Effects and sounds

	/// <summary>
	/// Restarts the particle systems of the named child of the model (its whole subtree, inactive
	/// children too, when recursive is not 0) and returns them.
	/// </summary>
	public ParticleSystem[] PlayParticlesImpl(string name, int recursive)
	{
		ParticleSystem[] particles = FindUnder<ParticleSystem>(name, recursive != 0);
		foreach (ParticleSystem p in particles)
		{
			IgAutoDestructParticles autoDestruct = p.GetComponent<IgAutoDestructParticles>();
			if (autoDestruct != null)
				autoDestruct.Activate();
			if (p.GetComponent<IgDisableInactiveParticles>() != null)
				p.gameObject.SetActiveRecursivelySafe(true);
		}
		foreach (ParticleSystem p in particles)
		{
			p.Stop();
			p.Play();
		}
		return particles;
	}

	/// <summary>
	/// Stops the systems that PlayParticlesImpl returned (null entries and a null list are fine).
	/// </summary>
	public static void StopParticlesImpl(ParticleSystem[] particles)
	{
		if (particles == null)
			return;
		foreach (ParticleSystem p in particles)
		{
			if (p != null)
				p.Stop();
		}
	}

	/// <summary>
	/// Fires the camera shake of the named child of the model, with its particles.
	/// </summary>
	public void ExplosionFXImpl(string name)
	{
		if (bodyResources == null || string.IsNullOrEmpty(name))
			return;
		Transform t = IgUtils.FindTransform(name, bodyResources.transform);
		if (t == null)
			return;
		foreach (ParticleSystem p in t.GetComponentsInChildren<ParticleSystem>(true))
			p.Play();
		IgCameraFxExplosion shake = t.GetComponent<IgCameraFxExplosion>();
		if (shake != null)
			shake.Fire();
	}

	/// <summary>
	/// Plays the model's death sound (the audio source of its child die_sound).
	/// </summary>
	public void PlayDieSound()
	{
		if (bodyResources == null)
			return;
		Transform t = IgUtils.FindTransform("die_sound", bodyResources.transform);
		if (t == null)
			return;
		AudioSource source = t.GetComponent<AudioSource>();
		if (source != null)
			source.Play();
	}

	private T[] FindUnder<T>(string name, bool recursive) where T : Component
	{
		if (bodyResources == null || string.IsNullOrEmpty(name))
			return new T[0];
		Transform t = IgUtils.FindTransform(name, bodyResources.transform);
		if (t == null)
			return new T[0];
		if (recursive)
			return t.GetComponentsInChildren<T>(true);
		T c = t.GetComponent<T>();
		return c != null ? new T[] { c } : new T[0];
	}

	#endregion
}
