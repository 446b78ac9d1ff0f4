using System.Collections.Generic;

namespace Veltavex.Core
{
    /// <summary>VTracer çalıştırma konfigürasyonu.</summary>
    public sealed class VTracerOptions
    {
        /// <summary>İz sürme modu.</summary>
        public string Mode { get; set; } = "spline";

        /// <summary>Filter speckle (px).</summary>
        public int FilterSpeckle { get; set; } = 6;

        /// <summary>Renk hassasiyeti.</summary>
        public int ColorPrecision { get; set; } = 6;

        /// <summary>Gradient adım.</summary>
        public int GradientStep { get; set; } = 24;

        /// <summary>Path simplification toleransı.</summary>
        public double SimplifyTolerance { get; set; } = 1.2;

        /// <summary>Path precision.</summary>
        public int PathPrecision { get; set; } = 3;

        /// <summary>Maksimum renk sayısı.</summary>
        public int MaxColors { get; set; } = 8;

        /// <summary>Hedef palet (#RRGGBB).</summary>
        public List<string> PaletteHex { get; set; } = new();

        /// <summary>SVG optimizasyon seviyesi.</summary>
        public int OptimizeLevel { get; set; } = 1;

        /// <summary>Adaptif iz sürme.</summary>
        public bool Adaptive { get; set; } = false;

        /// <summary>Kümeleme ön ayarı.</summary>
        public string Clustering { get; set; } = "color-cluster";

        /// <summary>Hiyerarşik şekil düzeni.</summary>
        public string Hierarchical { get; set; } = "stacked";

        /// <summary>İkilik eşik.</summary>
        public int BwThreshold { get; set; } = 128;

        /// <summary>Watershed ayrıntı seviyesi.</summary>
        public int WatershedDetail { get; set; } = 128;
    }

    /// <summary>Çalıştırma sonucu.</summary>
    public sealed class VTracerRunResult
    {
        /// <summary>Sorunsuz SVG üretildi mi?</summary>
        public bool Success { get; init; }

        /// <summary>Çıktı SVG içeriği.</summary>
        public string SvgContent { get; init; } = string.Empty;

        /// <summary>vtracer stderr çıktısı (hata mesajı).</summary>
        public string StdErr { get; init; } = string.Empty;

        /// <summary>İşlem süresi (ms).</summary>
        public long ElapsedMs { get; init; }

        /// <summary>vtracer process exit code.</summary>
        public int ExitCode { get; init; }

        /// <summary>vtracer.exe tam yolu.</summary>
        public string ExePath { get; init; } = string.Empty;
    }
}
