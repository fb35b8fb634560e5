using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelleRix.Core.Templates;
using MelleRix.UI.Common;

namespace MelleRix.UI.Templates
{
    /// <summary>
    /// ViewModel cho cửa sổ Thư viện Biểu mẫu.
    /// Quản lý trạng thái tìm kiếm, chọn nhóm, hiển thị template.
    /// </summary>
    public class TemplateLibraryViewModel : ViewModelBase
    {
        #region Fields

        private TemplateCategoryItem _selectedCategory;
        private ObservableCollection<TemplateCategoryItem> _categories;
        private ObservableCollection<TemplateGroupSection> _groupSections;
        private bool _isCategoryView = true;
        private bool _isDetailView;
        private bool _isSearching;
        private bool _isEmpty;
        private bool _canGoBack;
        private string _searchText = "";
        private string _headerTitle = "THƯ VIỆN BIỂU MẪU";
        private string _headerSubtitle = "Kho biểu mẫu chuẩn Quốc gia & Cá nhân";
        private string _searchWatermark = "🔍 Tìm kiếm biểu mẫu, số mẫu, từ khóa...";

        #endregion

        #region Events / Callbacks

        /// <summary>
        /// Callback khi user chọn một template để sử dụng.
        /// </summary>
        public Action<TemplateItem> OpenTemplateCallback { get; set; }

        /// <summary>
        /// Callback khi cần đóng cửa sổ
        /// </summary>
        public Action RequestCloseCallback { get; set; }

        #endregion

        #region Commands

        public ICommand SelectCategoryCommand { get; private set; }
        public ICommand GoBackCommand { get; private set; }
        public ICommand ClearSearchCommand { get; private set; }
        public ICommand UseTemplateCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }

        #endregion

        #region Constructor

        public TemplateLibraryViewModel()
        {
            _categories = new ObservableCollection<TemplateCategoryItem>();
            _groupSections = new ObservableCollection<TemplateGroupSection>();

            SelectCategoryCommand = new RelayCommand(param =>
            {
                // The command parameter comes from the view; anything other than a
                // TemplateCategoryItem, including null, is ignored.
                if (param is TemplateCategoryItem category)
                    SelectCategory(category);
            });

            GoBackCommand = new RelayCommand(() => GoBack());
            ClearSearchCommand = new RelayCommand(() => ClearSearch());

            UseTemplateCommand = new RelayCommand(param =>
            {
                // Non-TemplateItem parameters are ignored, so a mis-bound button does nothing.
                if (param is TemplateItem item)
                    UseTemplate(item);
            });

            RefreshCommand = new RelayCommand(() =>
            {
                // Reload must run before LoadCategories so the category list is rebuilt from the
                // fresh data.
                TemplateLibraryService.Instance.Reload();
                LoadCategories();
                // Refresh current view
                if (_selectedCategory != null)
                    SelectCategory(_selectedCategory);
            });

            // Categories are filled at construction, so the service must be usable before this
            // view model is created.
            LoadCategories();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Tìm kiếm
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // OnSearchTextChanged runs only when the value really changes; setting the same
                // text again does not repeat the search.
                if (SetProperty(ref _searchText, value))
                {
                    OnSearchTextChanged();
                }
            }
        }

        /// <summary>
        /// Danh mục đang chọn
        /// </summary>
        public TemplateCategoryItem SelectedCategory
        {
            get => _selectedCategory;
            set => SetProperty(ref _selectedCategory, value);
        }

        /// <summary>
        /// Danh sách các danh mục gốc
        /// </summary>
        public ObservableCollection<TemplateCategoryItem> Categories
        {
            get => _categories;
            set => SetProperty(ref _categories, value);
        }

        /// <summary>
        /// Các nhóm section (hiển thị trong DataTemplate)
        /// </summary>
        public ObservableCollection<TemplateGroupSection> GroupSections
        {
            get => _groupSections;
            set => SetProperty(ref _groupSections, value);
        }

        /// <summary>
        /// Tiêu đề trang
        /// </summary>
        public string HeaderTitle
        {
            get => _headerTitle;
            set => SetProperty(ref _headerTitle, value);
        }

        /// <summary>
        /// Phụ đề trang
        /// </summary>
        public string HeaderSubtitle
        {
            get => _headerSubtitle;
            set => SetProperty(ref _headerSubtitle, value);
        }

        /// <summary>
        /// Watermark cho ô tìm kiếm
        /// </summary>
        public string SearchWatermark
        {
            get => _searchWatermark;
            set => SetProperty(ref _searchWatermark, value);
        }

        /// <summary>
        /// Đang ở chế độ xem category
        /// </summary>
        public bool IsCategoryView
        {
            get => _isCategoryView;
            set => SetProperty(ref _isCategoryView, value);
        }

        /// <summary>
        /// Đang ở chế độ xem chi tiết category
        /// </summary>
        public bool IsDetailView
        {
            get => _isDetailView;
            set => SetProperty(ref _isDetailView, value);
        }

        /// <summary>
        /// Đang ở chế độ tìm kiếm
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            set => SetProperty(ref _isSearching, value);
        }

        /// <summary>
        /// Danh sách rỗng
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set => SetProperty(ref _isEmpty, value);
        }

        /// <summary>
        /// Hiển thị nút quay lại
        /// </summary>
        public bool CanGoBack
        {
            get => _canGoBack;
            set => SetProperty(ref _canGoBack, value);
        }

        #endregion

        #region Data Loading

        /// <summary>
        /// Load danh sách category từ service
        /// </summary>
        public void LoadCategories()
        {
            // Cleared and refilled in place so the bound list keeps the same collection instance.
            _categories.Clear();
            var cats = TemplateLibraryService.Instance.GetCategories();

            foreach (var cat in cats)
            {
                _categories.Add(cat);
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Chọn một danh mục (e.g. click vào card chữ nhật trên home)
        /// </summary>
        public void SelectCategory(TemplateCategoryItem category)
        {
            if (category == null) return;

            // Assigns the field, not SelectedCategory, so no change notification fires for
            // SelectedCategory here; bindings to it will not follow navigation made through this
            // method.
            _selectedCategory = category;
            IsCategoryView = false;
            IsDetailView = true;
            IsSearching = false;
            CanGoBack = true;

            HeaderTitle = category.Name;
            HeaderSubtitle = $"{category.BadgeText} ({category.Description})";
            SearchWatermark = $"🔍 Tìm trong {category.Name}...";

            RefreshGroupSections();
        }

        /// <summary>
        /// Quay lại tổng quan thư viện
        /// </summary>
        public void GoBack()
        {
            // Two-level back: while searching inside a category, Back only drops the search text
            // and returns to that category's groups; a second Back reaches the overview.
            if (IsSearching && _selectedCategory != null)
            {
                // QUAY LẠI TỪ CHẾ ĐỘ TÌM KIẾM SANG CHẾ ĐỘ XEM DANH MỤC
                _searchText = "";
                // The field is written directly and the change raised by hand so the search box
                // clears without running OnSearchTextChanged, which would rebuild the view a
                // second time.
                OnPropertyChanged(nameof(SearchText));
                
                IsSearching = false;
                IsDetailView = true;
                HeaderTitle = _selectedCategory.Name;
                HeaderSubtitle = $"{_selectedCategory.BadgeText} ({_selectedCategory.Description})";
                RefreshGroupSections();
                return;
            }

            // QUAY LẠI TRANG TỔNG QUAN (HOME)
            _selectedCategory = null;
            _searchText = ""; 
            OnPropertyChanged(nameof(SearchText));

            IsCategoryView = true;
            IsDetailView = false;
            IsSearching = false;
            IsEmpty = false;
            CanGoBack = false;

            HeaderTitle = "THƯ VIỆN BIỂU MẪU";
            HeaderSubtitle = "Kho biểu mẫu chuẩn Quốc gia & Cá nhân";
            SearchWatermark = "🔍 Tìm kiếm biểu mẫu, số mẫu, từ khóa...";

            // Clears in place rather than replacing the collection, so the bound list keeps the
            // same instance and the GroupSections setter never fires.
            _groupSections.Clear();
        }

        /// <summary>
        /// Xóa tìm kiếm
        /// </summary>
        public void ClearSearch()
        {
            SearchText = "";
        }

        /// <summary>
        /// Xử lý khi text tìm kiếm thay đổi
        /// </summary>
        private void OnSearchTextChanged()
        {
            // Whitespace-only text counts as empty, so typing spaces leaves search mode rather
            // than querying the service.
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                // Nếu là tìm kiếm trong một category cụ thể, quay về xem category đó
                if (_selectedCategory != null)
                {
                    // CanGoBack is left as it was (true from SelectCategory or search mode), so
                    // Back stays visible inside the category.
                    IsCategoryView = false;
                    IsDetailView = true;
                    IsSearching = false;
                    HeaderTitle = _selectedCategory.Name;
                    HeaderSubtitle = $"{_selectedCategory.BadgeText} ({_selectedCategory.Description})";
                    RefreshGroupSections();
                }
                else
                {
                    // Unlike GoBack, this branch does not reset SearchWatermark; after leaving a
                    // category through GoBack it is already the library-wide text.
                    IsCategoryView = true;
                    IsDetailView = false;
                    IsSearching = false;
                    IsEmpty = false;
                    CanGoBack = false;
                    HeaderTitle = "THƯ VIỆN BIỂU MẪU";
                    HeaderSubtitle = "Kho biểu mẫu chuẩn Quốc gia & Cá nhân";
                    _groupSections.Clear();
                }
                return;
            }

            // Đang tìm kiếm
            IsCategoryView = false;
            IsDetailView = false;
            IsSearching = true;
            CanGoBack = true;

            // The selected category scopes the search: with one, only its groups are filtered;
            // with none, the whole library is searched.
            if (_selectedCategory != null)
            {
                // Tìm trong category cụ thể
                HeaderTitle = $"Tìm trong: {_selectedCategory.Name}";
                var sections = TemplateLibraryService.Instance.GetGroupSectionsByCategory(
                    _selectedCategory.Name, _searchText);
                UpdateGroupSections(sections);
            }
            else
            {
                // Tìm trong toàn bộ
                HeaderTitle = "KẾT QUẢ TÌM KIẾM";
                var results = TemplateLibraryService.Instance.SearchAll(_searchText);
                UpdateGroupSections(results);
            }

            // Counts templates, not sections: two sections with Count 3 and 4 give "Tìm thấy 7
            // biểu mẫu phù hợp", and IsEmpty is true only when the sum is 0.
            var totalCount = _groupSections.Sum(g => g.Count);
            HeaderSubtitle = $"Tìm thấy {totalCount} biểu mẫu phù hợp";
            IsEmpty = totalCount == 0;
        }

        /// <summary>
        /// Cập nhật GroupSections từ kết quả search/load
        /// </summary>
        private void RefreshGroupSections()
        {
            // Nothing to show without a category; the overview lists Categories instead of group
            // sections.
            if (_selectedCategory == null) return;

            var sections = TemplateLibraryService.Instance.GetGroupSectionsByCategory(
                _selectedCategory.Name, null);
            UpdateGroupSections(sections);
            // Here emptiness is judged by section count, whereas search mode judges it by the
            // summed template count.
            IsEmpty = _groupSections.Count == 0;
        }

        /// <summary>
        /// A null result is treated as no sections and leaves the list empty rather than throwing.
        /// </summary>
        private void UpdateGroupSections(IReadOnlyList<TemplateGroupSection> sections)
        {
            _groupSections.Clear();
            if (sections != null)
            {
                foreach (var section in sections)
                {
                    _groupSections.Add(section);
                }
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Sử dụng template: callback + đóng cửa sổ
        /// </summary>
        private void UseTemplate(TemplateItem item)
        {
            if (item == null) return;

            // Gọi callback để mở file
            OpenTemplateCallback?.Invoke(item);

            // Đóng cửa sổ library
            RequestCloseCallback?.Invoke();
        }

        #endregion
    }
}
