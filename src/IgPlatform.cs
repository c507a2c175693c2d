using UnityEngine;

/** класс для определения настроек в зависимости от платформы */
public static class IgPlatform {
	/// <summary>
	/// Runs once on first access to IgPlatform. Init is empty, so calling it only forces this to
	/// run.
	/// </summary>
	static IgPlatform() {
		SelectSettings();

		ApplySettings();
	}


	/** уровни производительности процессора */
	public enum CpuLevel {
		Low,
		Middle,
		High
	}


	/** уровни производительности видео карты */
	public enum GpuLevel {
		Low,
		Middle,
		High
	}


	/** уровни объема оперативной памяти */
	public enum MemoryLevel {
		Low,
		Middle,
		High
	}


	/** определение уровня производительности процессора */
	public static CpuLevel cpuLevel { get; private set; }

	/** определение уровня производительности видеокарты */
	public static GpuLevel gpuLevel { get; private set; }

	/** определение уровня объема оперативной памяти */
	public static MemoryLevel memoryLevel { get; private set; }

	/** уровень визуального качества */
	public static string qualityLevel { get; private set; }

	/** использовать ли карты окружения */
	public static bool envmapEnabled { get; private set; }

	/// <summary>
	/// Fixed values used on every device, not measured.
	/// </summary>
	static void SelectSettings() {
		cpuLevel   = CpuLevel.High;
		gpuLevel   = GpuLevel.High;
		memoryLevel= MemoryLevel.High;

		qualityLevel  = "Fastest";
		envmapEnabled = true;
	}


	/// <summary>
	/// Exactly one of ENVMAP_ON and ENVMAP_OFF is enabled globally, for every shader.
	/// </summary>
	static void ApplySettings() {
		if (envmapEnabled) {
			Shader.EnableKeyword("ENVMAP_ON");
			Shader.DisableKeyword("ENVMAP_OFF");
		} else {
			Shader.DisableKeyword("ENVMAP_ON");
			Shader.EnableKeyword("ENVMAP_OFF");
		}
	}

	public static void Init() {}
}
