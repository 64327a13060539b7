using BraroFen.Models;
using BraroFen.Services;
using System;

namespace BraroFen.ViewModels.Pages
{
    public sealed class CompressionModeOptionViewModel : BaseViewModel
    {
        private readonly string labelKey;
        private readonly string descriptionKey;
        private readonly ILocalizationService localizationService;

        public CompressionModeOptionViewModel(PdfCompressionMode mode, string labelKey, string descriptionKey, ILocalizationService localizationService)
        {
            Mode = mode;
            this.labelKey = labelKey;
            this.descriptionKey = descriptionKey;
            this.localizationService = localizationService;
        }

        public PdfCompressionMode Mode { get; }

        public string Label => localizationService.GetString(labelKey);

        public string Description => localizationService.GetString(descriptionKey);

        public bool IsRecommended => Mode == PdfCompressionMode.SafeOptimize;

        public string RecommendedLabel => localizationService.GetString("Compress.Mode.Recommended");

        public void RefreshLocalization()
        {
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(RecommendedLabel));
        }
    }

    internal readonly record struct CompressionSizeEstimate(long LowerBytes, long UpperBytes);

    internal static class CompressionSizeEstimateFactory
    {
        public static CompressionSizeEstimate? Create(
            long totalBytes,
            int totalPages,
            PdfCompressionMode mode,
            bool preserveTextWhenPossible,
            bool removeMetadata,
            long? targetSizeBytes,
            long? analyzedModeBytes = null)
        {
            if (totalBytes < 262_144L || totalPages <= 0)
            {
                return null;
            }

            if (mode == PdfCompressionMode.TargetSize && targetSizeBytes is > 0)
            {
                var targetSize = targetSizeBytes.Value;
                var lower = Math.Clamp((long)Math.Round(targetSize * 0.95), 1, totalBytes);
                var upper = Math.Min(totalBytes, targetSize);
                return new CompressionSizeEstimate(lower, Math.Max(lower, upper));
            }

            if (analyzedModeBytes.HasValue && analyzedModeBytes.Value > 0)
            {
                var lower = Math.Clamp((long)Math.Floor(analyzedModeBytes.Value * 0.88), 1, totalBytes);
                var upper = Math.Clamp((long)Math.Ceiling(analyzedModeBytes.Value * 1.12), lower, totalBytes);
                return new CompressionSizeEstimate(lower, upper);
            }

            var bytesPerPage = (double)totalBytes / Math.Max(1, totalPages);
            var sizeCategory = bytesPerPage >= 921_600d
                ? 2
                : bytesPerPage >= 266_240d
                    ? 1
                    : 0;

            var (lowerRatio, upperRatio) = mode switch
            {
                PdfCompressionMode.SafeOptimize => sizeCategory switch
                {
                    2 => (0.58, 0.88),
                    1 => (0.72, 0.94),
                    _ => (0.86, 1.00)
                },
                PdfCompressionMode.Balanced => sizeCategory switch
                {
                    2 => (0.30, 0.58),
                    1 => (0.44, 0.72),
                    _ => (0.68, 0.95)
                },
                PdfCompressionMode.Strong => sizeCategory switch
                {
                    2 => (0.14, 0.36),
                    1 => (0.24, 0.50),
                    _ => (0.46, 0.78)
                },
                _ => (0.46, 0.78)
            };

            if (preserveTextWhenPossible)
            {
                lowerRatio += 0.03;
                upperRatio += 0.03;
            }

            if (removeMetadata)
            {
                lowerRatio *= 0.98;
                upperRatio *= 0.99;
            }

            var lowerEstimate = Math.Clamp((long)Math.Round(totalBytes * lowerRatio), 1, totalBytes);
            var upperEstimate = Math.Clamp((long)Math.Round(totalBytes * upperRatio), lowerEstimate, totalBytes);

            return new CompressionSizeEstimate(lowerEstimate, upperEstimate);
        }
    }

    public sealed class CompressionTargetSizeOptionViewModel
    {
        public CompressionTargetSizeOptionViewModel(string label, int megabytes)
            : this(label, megabytes * 1024L * 1024L)
        {
        }

        public CompressionTargetSizeOptionViewModel(string label, long bytes)
        {
            Label = label;
            Bytes = bytes;
        }

        public string Label { get; }

        public int Megabytes => (int)Math.Ceiling(Bytes / 1024d / 1024d);

        public long Bytes { get; }
    }
}
