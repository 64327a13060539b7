/*
 * Wraps an image file entry and a generic option value as view models whose display text is looked
 * up from stored localization keys each time it is read. Nothing localized is cached, so after a
 * language change a caller invokes RefreshLocalization on each instance, which raises change
 * notifications for the computed text properties and lets bindings read them again.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;
using BraroFen.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraroFen.ViewModels.Pages
{
    public sealed partial class ConvertImageFileViewModel : BaseViewModel
    {
        private readonly ILocalizationService localizationService;

        /// <summary>
        /// The toolkit's source generator turns this field into an IsSelected property that raises
        /// change notification.
        /// </summary>
        [ObservableProperty]
        private bool isSelected;

        /// <summary>
        /// Uses 1024-based steps with at most one decimal: 1536 bytes gives 1.5 KB, and 1048576
        /// bytes gives 1 MB.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            double kb = bytes / 1024d;
            if (kb < 1024)
            {
                return $"{kb:0.#} KB";
            }

            return $"{kb / 1024d:0.#} MB";
        }

        public ConvertImageFileViewModel(ConvertImageFileItem item, ILocalizationService localizationService)
        {
            Item = item;
            this.localizationService = localizationService;
        }

        public ConvertImageFileItem Item { get; }
        public Guid Id => Item.Id;
        public string Path => Item.Path;
        public string DisplayName => Item.DisplayName;
        public bool IsValid => Item.IsValid;
        public string StatusText => localizationService.GetString(Item.ValidationMessageKey);
        public string ImageDetailsText => Item.PixelWidth.HasValue && Item.PixelHeight.HasValue
            ? localizationService.Format("Convert.Image.Dimensions", Item.PixelWidth.Value, Item.PixelHeight.Value)
            : localizationService.GetString("Convert.Image.DimensionsUnknown");
        /// <summary>
        /// Zero or negative sizes show the unknown-size text instead of "0 B".
        /// </summary>
        public string FileSizeText => Item.FileSize > 0
            ? FormatFileSize(Item.FileSize)
            : localizationService.GetString("Import.File.SizeUnknown");

        /// <summary>
        /// IsSelected and the item-backed properties are not raised here.
        /// </summary>
        public void RefreshLocalization()
        {
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(ImageDetailsText));
            OnPropertyChanged(nameof(FileSizeText));
        }
    }

    public sealed class ConvertOptionViewModel<T> : BaseViewModel
    {
        private readonly string labelKey;
        private readonly string? descriptionKey;
        private readonly ILocalizationService localizationService;

        public ConvertOptionViewModel(T value, string labelKey, ILocalizationService localizationService, string? descriptionKey = null)
        {
            Value = value;
            this.labelKey = labelKey;
            this.descriptionKey = descriptionKey;
            this.localizationService = localizationService;
        }

        public T Value { get; }
        public string Label => localizationService.GetString(labelKey);
        /// <summary>
        /// A null or whitespace key returns empty text without a lookup.
        /// </summary>
        public string Description => string.IsNullOrWhiteSpace(descriptionKey) ? string.Empty : localizationService.GetString(descriptionKey);

        public void RefreshLocalization()
        {
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Description));
        }

        /// <summary>
        /// A display that falls back to ToString shows the localized label.
        /// </summary>
        public override string ToString() => Label;
    }
}
