/*
 * Builds a docked panel with a toolbar, a left WebView2 that plays one YouTube watch page, and a
 * right WebView2 that shows a playlist page restyled into a title list. Each view has a script
 * injected into every document it creates, so only the player or only the list is visible. The
 * category combo is filled from the loaded curriculum, keeping only categories that pass the
 * license checks. ApplyCurrentCategory points the right view at the chosen playlist and either
 * opens the link's own video at once or starts a 700 ms probe that asks the playlist page for its
 * first video. The playlist script reports back through web messages (PLAY, FIRST, SEARCHCOUNT),
 * and each message is dropped unless the right view still shows the current playlist id. Both
 * views must finish the async setup started by EnsureInitialized before any navigation; until then
 * message panels stand in for them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LicenseSession = _valmeTia.Class6;

namespace _valmeTia
{
    /// <summary>
    /// zennorel.NET video palet sekmesi.
    ///
    /// Sol alan: Civil 3D içinde video gösteren WebView2 oynatıcı.
    /// Sağ alan: Eğitim kategorisine göre değişen oynatma listesi.
    ///
    /// Başlatma hatasında mesaj gösterilir.
    /// </summary>
    internal sealed class VideoEgitimleriControl : UserControl
    {
        /// <summary>
        /// Registered on every document the player view creates, and it acts only in the top-level
        /// frame. Body visibility is hidden and turned back on for #movie_player alone, which is
        /// stretched over the viewport with fixed positioning. Transform, filter, perspective or
        /// contain on an ancestor would make fixed positioning relative to that ancestor, so every
        /// ancestor of the player gets the marker class that lifts them. Capture-phase listeners
        /// cancel the context menu, plain f and F11 keys, and double-clicks on the player, and any
        /// fullscreen that still happens is exited at once.
        /// </summary>
        private const string VideoOnlyScript = @"
(function () {
    // CSS-only 'video only' view: DO NOT reparent YouTube's player.
    // Keep the same single-play behavior verified with the previous test.
    if (window.top !== window) return;

    var styleId = 'one-e-one-player-style';
    var ancestorClass = 'one-e-one-player-ancestor';
    var css = `
        html, body {
            width: 100% !important;
            height: 100% !important;
            margin: 0 !important;
            padding: 0 !important;
            overflow: hidden !important;
            background: #000 !important;
        }

        /* YouTube watch page, links, search bar and recommendations are hidden.
           Visibility is overridden ONLY for the actual player below. */
        body {
            visibility: hidden !important;
        }

        /* Existing YouTube ancestor stacking/clip contexts can trap fixed
           positioning. Remove only these restrictions, not DOM elements. */
        .one-e-one-player-ancestor {
            transform: none !important;
            filter: none !important;
            perspective: none !important;
            contain: none !important;
            will-change: auto !important;
            overflow: visible !important;
            clip-path: none !important;
            isolation: auto !important;
        }

        /* The original #movie_player stays at its original DOM parent.
           Only its VISUAL POSITION covers the full left WebView. */
        #movie_player {
            visibility: visible !important;
            position: fixed !important;
            inset: 0 !important;
            top: 0 !important;
            left: 0 !important;
            width: 100vw !important;
            height: 100vh !important;
            min-width: 100vw !important;
            min-height: 100vh !important;
            max-width: none !important;
            max-height: none !important;
            margin: 0 !important;
            padding: 0 !important;
            z-index: 2147483647 !important;
            pointer-events: auto !important;
            overflow: hidden !important;
            transform: none !important;
            background: #000 !important;
            box-sizing: border-box !important;
        }

        #movie_player .html5-video-container {
            position: absolute !important;
            inset: 0 !important;
            width: 100% !important;
            height: 100% !important;
            max-width: none !important;
            max-height: none !important;
            margin: 0 !important;
            padding: 0 !important;
            transform: none !important;
        }

        #movie_player video.html5-main-video {
            position: absolute !important;
            inset: 0 !important;
            top: 0 !important;
            left: 0 !important;
            width: 100% !important;
            height: 100% !important;
            max-width: none !important;
            max-height: none !important;
            margin: 0 !important;
            padding: 0 !important;
            transform: none !important;
            object-fit: contain !important;
        }

        #movie_player .ytp-title,
        #movie_player .ytp-title-text,
        #movie_player .ytp-title-link,
        #movie_player .ytp-title-channel,
        #movie_player .ytp-title-channel-logo,
        #movie_player .ytp-title-beacon,
        #movie_player .ytp-show-cards-title,
        #movie_player .ytp-gradient-top,
        #movie_player .ytp-fullscreen-button,
        #movie_player .ytp-contextmenu,
        #movie_player .ytp-popup.ytp-contextmenu {
            display: none !important;
            visibility: hidden !important;
            pointer-events: none !important;
        }
    `;

    document.addEventListener('contextmenu', function (e) {
        e.preventDefault(); e.stopImmediatePropagation();
    }, true);
    document.addEventListener('keydown', function (e) {
        var k = (e.key || '').toLowerCase();
        if ((k === 'f' && !e.ctrlKey && !e.altKey && !e.metaKey) ||
            k === 'f11') {
            e.preventDefault(); e.stopImmediatePropagation();
        }
    }, true);
    document.addEventListener('dblclick', function (e) {
        var t = e.target;
        if (t && t.closest && t.closest('#movie_player')) {
            e.preventDefault(); e.stopImmediatePropagation();
        }
    }, true);
    document.addEventListener('fullscreenchange', function () {
        if (document.fullscreenElement && document.exitFullscreen) {
            try {
                var p = document.exitFullscreen();
                if (p && p.catch) p.catch(function () {});
            } catch (e) { }
        }
    }, true);

    function ensureStyle() {
        var root = document.head || document.documentElement;
        if (!root || document.getElementById(styleId)) return;
        var style = document.createElement('style');
        style.id = styleId;
        style.textContent = css;
        root.appendChild(style);
    }

    function markExistingAncestors() {
        var player = document.getElementById('movie_player');
        if (!player) return false;
        var parent = player.parentElement;
        while (parent && parent !== document.documentElement) {
            if (parent !== document.body && parent.classList)
                parent.classList.add(ancestorClass);
            parent = parent.parentElement;
        }
        return true;
    }

    var observer = null;
    function applyWithoutMovingPlayer() {
        ensureStyle();
        if (markExistingAncestors()) {
            if (observer) {
                observer.disconnect();
                observer = null;
            }
            return;
        }
        if (!observer && document.documentElement) {
            observer = new MutationObserver(function () {
                applyWithoutMovingPlayer();
            });
            observer.observe(document.documentElement, { childList: true, subtree: true });
        }
    }

    applyWithoutMovingPlayer();
    if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', applyWithoutMovingPlayer, { once: true });
    document.addEventListener('yt-navigate-finish', applyWithoutMovingPlayer);
})();";

        /// <summary>
        /// Injected into every document of the playlist view. This view only lists titles, so the
        /// player and all video and audio are hidden by CSS. Media is also paused on every play or
        /// playing event in the capture phase, on every DOM mutation, and every 500 ms. Clicks on a
        /// row are cancelled and sent to the host as PLAY:id. The first video id of a list is sent
        /// as FIRST:id once per list id, and the once-per-list mark is reset on yt-navigate-finish.
        /// window.__caldaDexFilter keeps only rows whose title contains every search term. Terms are
        /// compared after folding Turkish letters and accents, so "egitim" matches "Eğitim". It
        /// returns "shown/total", for example "3/40". After each DOM change the last filter is
        /// applied again and the count is sent as SEARCHCOUNT.
        /// </summary>
        private const string PlaylistOnlyScript = @"
(function () {
    var styleId = 'one-e-one-playlist-style';

    var css = `
        html, body, ytd-app {
            background: #1f1f1f !important;
            color: #fff !important;
        }

        body {
            margin: 0 !important;
            padding: 0 !important;
            overflow-x: hidden !important;
        }

        ytd-masthead,
        #masthead-container,
        ytd-mini-guide-renderer,
        tp-yt-app-drawer,
        #guide,
        #guide-button,
        ytd-playlist-header-renderer,
        ytd-playlist-sidebar-renderer,
        ytd-playlist-sidebar-primary-info-renderer,
        ytd-playlist-sidebar-secondary-info-renderer,
        #playlist-thumbnails,
        #sidebar,
        #header,
        #footer,
        ytd-comments,
        ytd-popup-container,
        #chips-wrapper,
        ytd-feed-filter-chip-bar-renderer,
        ytd-player,
        #player,
        #player-container,
        #player-container-outer,
        #player-container-inner,
        #movie_player,
        .html5-video-player,
        .html5-video-container,
        ytd-video-preview,
        yt-inline-player-controls,
        #cinematics,
        #full-bleed-container,
        video,
        audio {
            display: none !important;
            visibility: hidden !important;
            width: 0 !important;
            height: 0 !important;
            min-width: 0 !important;
            min-height: 0 !important;
            max-width: 0 !important;
            max-height: 0 !important;
            overflow: hidden !important;
        }

        #page-manager,
        ytd-page-manager,
        #content,
        #primary,
        #contents,
        ytd-browse,
        ytd-two-column-browse-results-renderer,
        ytd-section-list-renderer,
        ytd-item-section-renderer,
        ytd-playlist-video-list-renderer {
            margin: 0 !important;
            padding: 0 !important;
            width: 100% !important;
            max-width: none !important;
        }

        ytd-playlist-video-renderer {
            margin: 0 !important;
            padding: 7px 8px !important;
            width: calc(100% - 16px) !important;
            max-width: none !important;
            border-bottom: 1px solid #3f3f46 !important;
            background: #2d2d30 !important;
            box-sizing: border-box !important;
        }

        ytd-playlist-video-renderer:hover {
            background: #3a3d41 !important;
        }

        ytd-playlist-video-renderer #index-container {
            min-width: 28px !important;
            color: #c8c8c8 !important;
        }

        ytd-playlist-video-renderer #video-title {
            color: #ffffff !important;
            font-size: 13px !important;
            line-height: 18px !important;
        }

        ytd-playlist-video-renderer #byline-container,
        ytd-playlist-video-renderer #metadata-line,
        ytd-playlist-video-renderer ytd-menu-renderer {
            display: none !important;
        }

        ytd-thumbnail {
            min-width: 120px !important;
            width: 120px !important;
        }
    `;

    function ensureStyle() {
        var root = document.head || document.documentElement;
        if (root && !document.getElementById(styleId)) {
            var style = document.createElement('style');
            style.id = styleId;
            style.textContent = css;
            root.appendChild(style);
        }
    }

    // Sağ panel yalnızca bir müfredat/listedir; burada hiçbir medya oynatılmaz.
    // YouTube SPA bazı durumlarda playlist üstünde otomatik video/preview başlatabildiği
    // için sadece CSS ile gizlemek yeterli değildir. Medyayı ayrıca sürekli durduruyoruz.
    function stopPlaylistMedia() {
        var media = document.querySelectorAll('video, audio');
        for (var i = 0; i < media.length; i++) {
            try {
                media[i].autoplay = false;
                media[i].removeAttribute('autoplay');
                media[i].muted = true;
                media[i].volume = 0;
                media[i].pause();
            } catch (e) { }
        }

        try {
            var player = document.getElementById('movie_player');
            if (player) {
                if (typeof player.pauseVideo === 'function')
                    player.pauseVideo();
                if (typeof player.mute === 'function')
                    player.mute();
            }
        } catch (e) { }
    }

    // Oynatma DOM değişikliği olmadan da başlayabildiğinden play/playing olayını
    // capture aşamasında yakalayıp anında kesiyoruz.
    function blockMediaEvent(ev) {
        var m = ev && ev.target;
        if (!m)
            return;

        try {
            m.autoplay = false;
            m.muted = true;
            m.volume = 0;
            m.pause();
        } catch (e) { }
    }

    document.addEventListener('play', blockMediaEvent, true);
    document.addEventListener('playing', blockMediaEvent, true);

    function videoIdFromHref(href) {
        try {
            var u = new URL(href, location.href);
            return u.searchParams.get('v') || '';
        } catch (e) {
            return '';
        }
    }

    function playlistIdFromHref(href) {
        try {
            var u = new URL(href || location.href, location.href);
            return u.searchParams.get('list') || '';
        } catch (e) {
            return '';
        }
    }

    // YouTube playlist DOM'u zaman zaman farklı renderer'lara geçiyor.
    // Belirli bir element adına bağımlı kalmak yerine önce bilinen renderer'ları,
    // sonra da görünür tüm watch linklerini tarıyoruz.
    function findFirstVideoLink() {
        var currentList = playlistIdFromHref(location.href);
        var selectors = [
            'ytd-playlist-video-renderer a#video-title',
            'ytd-playlist-video-renderer a[href*=""watch?v=""]',
            'ytd-playlist-panel-video-renderer a[href*=""watch?v=""]',
            'yt-lockup-view-model a[href*=""watch?v=""]',
            'a#video-title[href*=""watch?v=""]',
            'a[href*=""watch?v=""][href*=""list=""]'
        ];

        for (var s = 0; s < selectors.length; s++) {
            var nodes = document.querySelectorAll(selectors[s]);
            for (var i = 0; i < nodes.length; i++) {
                var link = nodes[i];
                var id = videoIdFromHref(link.href || link.getAttribute('href'));
                if (!id)
                    continue;

                var linkList = playlistIdFromHref(link.href || link.getAttribute('href'));
                if (!currentList || !linkList || linkList === currentList)
                    return link;
            }
        }

        // Son güvenlik ağı: YouTube renderer adı değişse bile gerçek video linki
        // watch?v=... biçiminde kalıyor.
        var allWatchLinks = document.querySelectorAll('a[href*=""watch?v=""]');
        var fallback = null;
        for (var j = 0; j < allWatchLinks.length; j++) {
            var candidate = allWatchLinks[j];
            var candidateId = videoIdFromHref(candidate.href || candidate.getAttribute('href'));
            if (!candidateId)
                continue;

            var candidateList = playlistIdFromHref(candidate.href || candidate.getAttribute('href'));
            if (currentList && candidateList === currentList)
                return candidate;

            if (!fallback) {
                try {
                    var r = candidate.getBoundingClientRect();
                    if (r.width > 0 && r.height > 0)
                        fallback = candidate;
                } catch (e) { }
            }
        }

        return fallback;
    }

    function postFirstVideo() {
        var currentList = playlistIdFromHref(location.href);
        var postedFor = window.__caldaDexFirstPlaylistId || '';
        if (currentList && postedFor === currentList)
            return;

        var link = findFirstVideoLink();
        if (!link)
            return;

        var id = videoIdFromHref(link.href || link.getAttribute('href'));
        if (id) {
            window.__caldaDexFirstPlaylistId = currentList || '__NO_LIST__';
            chrome.webview.postMessage('FIRST:' + id);
        }
    }

    function norm(text) {
        var t = String(text || '').toLowerCase()
            .replace(/ı/g, 'i').replace(/ğ/g, 'g').replace(/ü/g, 'u')
            .replace(/ş/g, 's').replace(/ö/g, 'o').replace(/ç/g, 'c');
        if (t.normalize) t = t.normalize('NFD').replace(/[\u0300-\u036f]/g, '');
        return t;
    }
    // YouTube 2026: playlist kartları artık yt-lockup-view-model de olabiliyor.
    // Satırları önce renderer'dan, bulunamazsa watch linkinden elde et.
    function findFilterRows() {
        var known = document.querySelectorAll(
            'ytd-playlist-video-renderer, ytd-playlist-panel-video-renderer, ' +
            'yt-lockup-view-model, ytd-rich-grid-media');
        var rows = [];
        var seen = new Set();
        function push(row) {
            if (!row || seen.has(row)) return;
            seen.add(row);
            rows.push(row);
        }
        for (var i = 0; i < known.length; i++) {
            var candidate = known[i];
            // Sadece oynatılabilir video kartları; boş iskeletler sayılmasın.
            if (candidate.querySelector('a[href*=""watch?v=""], a#video-title'))
                push(candidate);
        }
        if (rows.length) return rows;

        // YouTube DOM değiştirirse renderer adı yerine link kapsayıcısını kullan.
        var links = document.querySelectorAll('a[href*=""watch?v=""]');
        for (var j = 0; j < links.length; j++) {
            var link = links[j];
            var row = link.closest(
                'yt-lockup-view-model, ytd-rich-item-renderer, ytd-playlist-video-renderer, ' +
                'ytd-playlist-panel-video-renderer, ytd-rich-grid-media, ' +
                'ytd-video-renderer, ytd-grid-video-renderer, [class*=""lockup""]');
            if (row) push(row);
        }
        return rows;
    }

    window.__caldaDexFilter = function(query) {
        window.__caldaDexFilterQuery = query || '';
        var terms = norm(query).split(/\s+/).filter(Boolean);
        var rows = findFilterRows();
        var shown = 0;
        for (var i = 0; i < rows.length; i++) {
            var title = rows[i].querySelector(
                '#video-title, a#video-title, .yt-lockup-metadata-view-model__title, ' +
                'h3, [class*=""lockup-metadata""]');
            var text = norm(title ? title.textContent : rows[i].textContent);
            var ok = terms.every(function(term) { return text.indexOf(term) !== -1; });
            // Mevcut inline display yalnız değiştiğinde güncellensin (observer döngüsü yok).
            var display = ok ? '' : 'none';
            if (rows[i].style.display !== display) rows[i].style.display = display;
            if (ok) shown++;
        }
        return shown + '/' + rows.length;
    };

    function applyPlaylistView() {
        ensureStyle();
        stopPlaylistMedia();
        postFirstVideo();
        if (window.__caldaDexFilterQuery) {
            var count = window.__caldaDexFilter(window.__caldaDexFilterQuery);
            if (window.chrome && chrome.webview) chrome.webview.postMessage('SEARCHCOUNT:' + count);
        }
    }

    document.addEventListener('click', function (ev) {
        var target = ev.target;
        if (!target || !target.closest)
            return;

        var row = target.closest(
            'ytd-playlist-video-renderer, ytd-playlist-panel-video-renderer, yt-lockup-view-model');

        var link = target.closest('a[href*=""watch?v=""]');
        if (!link && row)
            link = row.querySelector('a#video-title') || row.querySelector('a[href*=""watch?v=""]');

        if (!link)
            return;

        var id = videoIdFromHref(link.href || link.getAttribute('href'));
        if (!id)
            return;

        ev.preventDefault();
        ev.stopPropagation();
        chrome.webview.postMessage('PLAY:' + id);
    }, true);

    function start() {
        applyPlaylistView();
        new MutationObserver(applyPlaylistView).observe(
            document.documentElement,
            { childList: true, subtree: true });
    }

    if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', start, { once: true });
    else
        start();

    // YouTube kendi player durumunu sonradan tekrar etkinleştirebildiği için
    // sağ WebView'de ikinci bir video oluşmasına karşı düşük maliyetli güvenlik ağı.
    window.setInterval(stopPlaylistMedia, 500);

    document.addEventListener('yt-navigate-finish', function () {
        window.__caldaDexFirstPlaylistId = '';
        applyPlaylistView();
    });
})();";

        /// <summary>
        /// Left view. It is set up and gets its script before the playlist view, and it is only
        /// navigated by NavigateToVideo, StopPlayback and the hide/dispose blanking.
        /// </summary>
        private readonly WebView2 _playerWebView;
        /// <summary>
        /// Right view. Its injected script sends PLAY, FIRST and SEARCHCOUNT messages back to
        /// PlaylistWebView_WebMessageReceived.
        /// </summary>
        private readonly WebView2 _playlistWebView;

        /// <summary>
        /// Holds the player view and its message panel, both docked to fill. ShowPlayerBrowser and
        /// ShowPlayerMessage decide which one is seen by toggling Visible and bringing it to the
        /// front.
        /// </summary>
        private readonly Panel _playerHost;
        private readonly Panel _playerMessagePanel;
        private readonly Label _playerMessageLabel;

        /// <summary>
        /// Same arrangement as the player host: the playlist view and its message panel share this
        /// panel, and the Show helpers pick which one is seen.
        /// </summary>
        private readonly Panel _playlistHost;
        private readonly Panel _playlistMessagePanel;
        private readonly Label _playlistMessageLabel;
        /// <summary>
        /// Panel1 holds the player and Panel2 the right column. Panel2 is the fixed panel, so
        /// resizing the palette changes only the player's width once the splitter is set.
        /// </summary>
        private readonly SplitContainer _contentSplit;

        private readonly ComboBox _categoryCombo;
        private readonly TextBox _searchBox;
        private readonly Label _searchCount;
        /// <summary>
        /// Debounce timer of 230 ms. Every keystroke stops and restarts it, so a quickly typed word
        /// triggers one filter call 230 ms after the last key.
        /// </summary>
        private readonly Timer _searchTimer;
        /// <summary>
        /// Raised by each ApplySearchAsync call. A result whose captured epoch is no longer the
        /// latest is dropped, so a slow older script result cannot overwrite the count of a newer
        /// query.
        /// </summary>
        private int _searchEpoch;

        private CoreWebView2Environment _environment;

        /// <summary>
        /// Set before the async setup begins so repeated calls do not start it twice. It is reset
        /// on failure so Yenile can try again.
        /// </summary>
        private bool _initializationStarted;
        /// <summary>
        /// Becomes true after the first successful SplitterDistance assignment. Later size changes
        /// then leave the splitter where the user put it.
        /// </summary>
        private bool _splitConfigured;
        /// <summary>
        /// True while ReloadCurriculum refills the combo. It stops SelectedIndexChanged from
        /// applying a category for each intermediate selection; ReloadCurriculum applies the final
        /// one itself.
        /// </summary>
        private bool _suppressCategoryChange;
        /// <summary>
        /// True while the selected category should open its first video automatically. The first of
        /// a PLAY message, a FIRST message, the probe, or a video id in the category link clears
        /// it, so only one of them navigates the player.
        /// </summary>
        private bool _waitingForFirstVideo;
        /// <summary>
        /// Keeps a tick from starting a second probe script while the previous tick is still
        /// awaiting ExecuteScriptAsync.
        /// </summary>
        private bool _firstVideoProbeBusy;
        /// <summary>
        /// Number of probe ticks for the current playlist. It is reset by StartFirstVideoProbe and
        /// stops the probe after 45 ticks.
        /// </summary>
        private int _firstVideoProbeCount;
        /// <summary>
        /// Interval of 700 ms. It runs only between StartFirstVideoProbe and StopFirstVideoProbe.
        /// </summary>
        private readonly Timer _firstVideoProbeTimer;
        private VideoMufredatKategori _currentCategory;
        /// <summary>
        /// Each ReloadCurriculum call takes the next number. After its await it goes on only if no
        /// newer reload started, so overlapping loads cannot apply stale results.
        /// </summary>
        private int _curriculumReloadSerial;
        /// <summary>
        /// The single open editor window, or null. FormClosed resets it so the next click creates a
        /// fresh form.
        /// </summary>
        private VideoMufredatDuzenleyiciForm _editorForm;
        /// <summary>
        /// Playlist id the probe was started for. StopFirstVideoProbe clears it, and ticks skip or
        /// discard results when it no longer equals _currentPlaylistId.
        /// </summary>
        private string _firstVideoProbePlaylistId = string.Empty;

        private System.Collections.Generic.List<VideoMufredatKategori> _categories
            = new System.Collections.Generic.List<VideoMufredatKategori>();

        /// <summary>
        /// Set by ApplyCurrentCategory from the category link. It is used to accept or drop
        /// playlist messages and to key the probe.
        /// </summary>
        private string _currentPlaylistId = string.Empty;
        private string _currentVideoId = string.Empty;

        /// <summary>
        /// Last player URL and the UTC time it was requested. NavigateToVideo uses them to ignore
        /// the same URL within 3 seconds; stop and hide clear them so the same video can be
        /// reopened at once.
        /// </summary>
        private string _lastPlayerNavigationUrl = string.Empty;
        private DateTime _lastPlayerNavigationUtc = DateTime.MinValue;

        public VideoEgitimleriControl()
        {
            // WebView2, ilk oluşturma anında yanına kopyaladığımız x86/x64
            // WebView2Loader.dll dosyasını bulamazsa Civil içi oynatıcı açılamıyordu.
            VideoWebView2EmbeddedBootstrap.PrepareNativeLoader();

            BackColor = Color.FromArgb(31, 31, 31);
            Dock = DockStyle.Fill;

            // Created here but not started. Only StartFirstVideoProbe starts it.
            _firstVideoProbeTimer = new Timer();
            _firstVideoProbeTimer.Interval = 700;
            _firstVideoProbeTimer.Tick += FirstVideoProbeTimer_Tick;

            // Two rows: a 34 px toolbar row and a content row that takes the rest of the height.
            var root = new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var toolStrip = CreateToolStrip();
            root.Controls.Add(toolStrip, 0, 0);

            // Sol player bölümü: trailer yok, playlist yok, harici video yok.
            _playerHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Margin = Padding.Empty
            };

            // Hidden at first, so the "preparing" message panel is what shows until the first
            // video navigation.
            _playerWebView = new WebView2
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Visible = false,
                DefaultBackgroundColor = Color.Black
            };

            _playerMessageLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(31, 31, 31),
                Font = new Font("Segoe UI", 10f),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(24),
                Text = "Video oynatıcı hazırlanıyor…"
            };

            _playerMessagePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(31, 31, 31)
            };

            _playerMessagePanel.Controls.Add(_playerMessageLabel);

            // Both children fill the host. Adding order alone does not decide which is seen; the
            // Show helpers set Visible and call BringToFront.
            _playerHost.Controls.Add(_playerWebView);
            _playerHost.Controls.Add(_playerMessagePanel);

            // Sağ playlist bölümü.
            _playlistWebView = new WebView2
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(31, 31, 31),
                Visible = false,
                DefaultBackgroundColor = Color.FromArgb(31, 31, 31)
            };

            _playlistMessageLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = Color.Gainsboro,
                BackColor = Color.FromArgb(31, 31, 31),
                Font = new Font("Segoe UI", 9f),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(16),
                Text = "Oynatma listesi hazırlanıyor…"
            };

            _playlistMessagePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(31, 31, 31)
            };

            _playlistMessagePanel.Controls.Add(_playlistMessageLabel);

            _playlistHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(31, 31, 31),
                Margin = Padding.Empty
            };

            _playlistHost.Controls.Add(_playlistWebView);
            _playlistHost.Controls.Add(_playlistMessagePanel);

            // DropDownList lets the user pick only categories loaded by ReloadCurriculum; the
            // items are the category objects themselves.
            _categoryCombo = new ComboBox
            {
                Dock = DockStyle.Fill,
                Height = 27,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(6, 2, 6, 2)
            };

            _categoryCombo.SelectedIndexChanged += CategoryCombo_SelectedIndexChanged;

            // Playlist başlıkları için sabit boyutlu, tam genişlikli bir arama kutusu
            // + sabit × butonu + sabit sayaç kullanıyoruz.
            // Filtre video erişimini hiçbir şekilde etkilemeyen, yalnızca geçerli
            // playlist'teki başlıkları gizleyen bir DOM tarayıcıdır.
            _searchBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 2, 3, 2),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(38, 38, 40),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f)
            };
            _searchCount = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.Silver,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 8f),
                Text = ""
            };
            // When the timer fires it stops itself first, so one pause in typing runs exactly one
            // search.
            _searchTimer = new Timer { Interval = 230 };
            _searchTimer.Tick += (_, __) =>
            {
                _searchTimer.Stop();
                ApplySearchAsync();
            };
            _searchBox.TextChanged += (_, __) =>
            {
                _searchTimer.Stop();
                _searchTimer.Start();
            };
            var searchBoxRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            searchBoxRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchBoxRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28f));
            searchBoxRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
            // Clearing the box raises TextChanged, which schedules a search with empty text. An
            // empty query matches every row and also clears the stored query in the page, so later
            // DOM changes stop re-filtering.
            var clearButton = new Button
            {
                Text = "×",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(45, 45, 48),
                FlatStyle = FlatStyle.Flat,
                TabStop = false
            };
            clearButton.FlatAppearance.BorderSize = 0;
            clearButton.Click += (_, __) => { _searchBox.Clear(); _searchBox.Focus(); };
            searchBoxRow.Controls.Add(_searchBox, 0, 0);
            searchBoxRow.Controls.Add(clearButton, 1, 0);
            searchBoxRow.Controls.Add(_searchCount, 2, 0);

            var comboRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.FromArgb(45, 45, 48),
                Margin = Padding.Empty,
                Padding = new Padding(6, 5, 6, 5)
            };

            // The row heights 18 + 36 + 42 plus 5 px of padding at the top and bottom give 106 px,
            // which fits inside the 112 px row that rightShell reserves for this block.
            comboRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f));
            comboRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            comboRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

            var comboLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Text = "Eğitim Kategorisi",
                TextAlign = ContentAlignment.MiddleLeft
            };

            comboRow.Controls.Add(comboLabel, 0, 0);
            comboRow.Controls.Add(_categoryCombo, 0, 1);
            comboRow.Controls.Add(searchBoxRow, 0, 2);

            var rightShell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.FromArgb(31, 31, 31),
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // 2 satırlık kategori + her zaman açık sabit boyutlu filtre alanı.
            rightShell.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
            rightShell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightShell.Controls.Add(comboRow, 0, 0);
            rightShell.Controls.Add(_playlistHost, 0, 1);

            // With Vertical orientation the panels sit side by side and SplitterDistance is the
            // player panel's width.
            _contentSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel2,
                SplitterWidth = 6,
                BackColor = Color.FromArgb(63, 63, 70),
                Margin = Padding.Empty
            };
            _contentSplit.Panel1.BackColor = Color.Black;
            _contentSplit.Panel2.BackColor = Color.FromArgb(31, 31, 31);

            _contentSplit.Panel1.Controls.Add(_playerHost);
            _contentSplit.Panel2.Controls.Add(rightShell);

            root.Controls.Add(_contentSplit, 0, 1);

            Controls.Add(root);

            // The first size events can come while the control is still too narrow. Each one
            // retries until ConfigureInitialSplitter succeeds once.
            _contentSplit.SizeChanged += (_, __) =>
            {
                if (!_splitConfigured)
                    ConfigureInitialSplitter();
            };

            // The splitter setup is queued with BeginInvoke so it runs after layout has given the
            // split its real width. WebView setup starts directly.
            Load += (_, __) =>
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    ConfigureInitialSplitter();
                }));

                EnsureInitialized();
            };
        }

        /// <summary>
        /// Called when the palette becomes visible. ReloadCurriculum returns at its first await, so
        /// the apply below runs with the category already selected. The reload applies the category
        /// again when it finishes, and the 3-second guard in NavigateToVideo drops a repeated
        /// navigation to the same video URL.
        /// </summary>
        internal void OnPaletteShown()
        {
            if (IsDisposed) return;
            EnsureInitialized();
            ReloadCurriculum();
            if (_playerWebView != null && _playerWebView.CoreWebView2 != null
                && _playlistWebView != null && _playlistWebView.CoreWebView2 != null
                && _currentCategory != null)
            {
                ApplyCurrentCategory(true);
            }
        }

        /// <summary>
        /// Called when the user hides the palette. Both views are blanked so no audio keeps playing
        /// while the palette is hidden.
        /// </summary>
        internal void OnPaletteHiddenByUser()
        {
            if (IsDisposed) return;
            StopAllMediaForPaletteHide();
        }

        /// <summary>
        /// Clears the duplicate-navigation record and the first-video wait before blanking, so
        /// showing the palette again reopens the same video instead of having it ignored as a
        /// repeat.
        /// </summary>
        private void StopAllMediaForPaletteHide()
        {
            _lastPlayerNavigationUrl = string.Empty;
            _lastPlayerNavigationUtc = DateTime.MinValue;
            _waitingForFirstVideo = false;
            _firstVideoProbePlaylistId = string.Empty;
            StopFirstVideoProbe();
            _currentVideoId = string.Empty;
            StopAndBlankWebView(_playerWebView);
            StopAndBlankWebView(_playlistWebView);
        }

        /// <summary>
        /// Stop and the blank navigation are tried separately, so a failure in one still lets the
        /// other run. Views that are missing, disposed or not yet initialized are skipped.
        /// </summary>
        private static void StopAndBlankWebView(WebView2 webView)
        {
            if (webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
            try { webView.CoreWebView2.Stop(); } catch { }
            try { webView.CoreWebView2.Navigate("about:blank"); } catch { }
        }

        /// <summary>
        /// Runs the setup at most once while it is in progress or has succeeded. A failed attempt
        /// resets the flag, so a later call retries.
        /// </summary>
        public void EnsureInitialized()
        {
            if (_initializationStarted || IsDisposed)
                return;

            _initializationStarted = true;
            InitializeWebViewsAsync();
        }

        /// <summary>
        /// Builds the toolbar with title, Yenile and Durdur buttons. The edit button is added only
        /// when the curriculum-admin check passes at the moment the toolbar is built.
        /// </summary>
        private ToolStrip CreateToolStrip()
        {
            var toolStrip = new ToolStrip
            {
                Dock = DockStyle.Fill,
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White,
                Renderer = new ToolStripProfessionalRenderer(new DarkToolStripColorTable()),
                Padding = new Padding(4, 2, 4, 2)
            };

            var title = new ToolStripLabel("zennorel.NET Eğitim Müfredatı")
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White
            };

            var reloadButton = new ToolStripButton("Yenile")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ForeColor = Color.White,
                ToolTipText = "Müfredatı ve mevcut lisans video izinlerini yeniden yükler"
            };

            // Yenile also restarts WebView setup if an earlier attempt failed, then reloads the
            // curriculum and the license-based category list.
            reloadButton.Click += (_, __) =>
            {
                EnsureInitialized();
                ReloadCurriculum();
            };

            var stopButton = new ToolStripButton("Durdur")
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ForeColor = Color.White,
                ToolTipText = "Video oynatımını durdurur"
            };

            stopButton.Click += (_, __) => StopPlayback();

            toolStrip.Items.Add(title);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(reloadButton);
            toolStrip.Items.Add(stopButton);

            // Yalnızca müfredat yöneticisi yetkisine sahip lisanslarda.
            if (VideoLisansContext.IsCurriculumAdmin)
            {
                var editButton = new ToolStripButton("Müfredatı Düzenle")
                {
                    DisplayStyle = ToolStripItemDisplayStyle.Text,
                    ForeColor = Color.White,
                    ToolTipText = "Kategori, playlist ve S/P/F izleme izinlerini düzenler"
                };
                editButton.Click += (_, __) => OpenCurriculumEditor();
                toolStrip.Items.Add(new ToolStripSeparator());
                toolStrip.Items.Add(editButton);
            }

            return toolStrip;
        }

        /// <summary>
        /// Runs the page's filter function with the current search text and shows the "shown/total"
        /// result. The text is percent-encoded with EscapeDataString and decoded in the page by
        /// decodeURIComponent, so quotes or backslashes cannot break the JS string literal; for
        /// example "beton yol" is sent as "beton%20yol".
        /// </summary>
        private async void ApplySearchAsync()
        {
            if (IsDisposed || _playlistWebView.CoreWebView2 == null) return;
            // The epoch is taken before the await and compared after it, so only the newest search
            // updates the label.
            int epoch = ++_searchEpoch;
            string value = Uri.EscapeDataString(_searchBox.Text ?? string.Empty);
            string js = "window.__caldaDexFilter ? window.__caldaDexFilter(decodeURIComponent('" + value + "')) : ''";
            try
            {
                string result = await _playlistWebView.CoreWebView2.ExecuteScriptAsync(js);
                if (!IsDisposed && epoch == _searchEpoch)
                {
                    // ExecuteScriptAsync returns JSON, so a string result arrives quoted, such as
                    // "\"3/40\"", which becomes 3/40. If the filter function is not defined yet
                    // the result is an empty string.
                    string count = (result ?? "").Trim().Trim('"');
                    // "0/0" means no rows were found yet, usually while the playlist is still
                    // loading, so "..." is shown instead of a zero count.
                    _searchCount.Text = count == "0/0" ? "..." : count;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Points the view at the shared data folder through CreationProperties when that property
        /// exists and is writable. It then picks the public EnsureCoreWebView2Async overload that
        /// returns a Task with the fewest parameters (at most two). The overload is invoked with
        /// every argument null, so WebView2 creates its own environment from the creation
        /// properties.
        /// </summary>
        private static async System.Threading.Tasks.Task EnsureWebViewCompatAsync(
            WebView2 view,
            string dataFolder)
        {
            // WebView2 SDK sürümleri arasında EnsureCoreWebView2Async imzaları değişiyor;
            // derleme sırasında belirli bir imzaya bağlı kalmadan reflection ile
            // uygun overload'u buluyoruz.
            var creation = view.GetType().GetProperty("CreationProperties");
            if (creation != null && creation.CanWrite)
            {
                try
                {
                    object options = creation.GetValue(view, null);
                    // If no creation properties object exists yet, one is created from the
                    // property's type so the folder can be set on it.
                    if (options == null) options = Activator.CreateInstance(creation.PropertyType);
                    var folder = creation.PropertyType.GetProperty("UserDataFolder");
                    if (folder != null && folder.CanWrite) folder.SetValue(options, dataFolder, null);
                    creation.SetValue(view, options, null);
                }
                catch (Exception)
                {
                }
            }

            var method = view.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(m => m.Name == "EnsureCoreWebView2Async" && typeof(System.Threading.Tasks.Task).IsAssignableFrom(m.ReturnType))
                .Where(m => m.GetParameters().Length <= 2)
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault();
            if (method == null) throw new MissingMethodException("WebView2 compatible initialization method missing");

            try
            {
                // The array has one null slot per parameter, for example two nulls for an overload
                // with environment and options.
                await (System.Threading.Tasks.Task)method.Invoke(
                    view,
                    new object[method.GetParameters().Length]);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown by the invoked method; rethrowing the inner
                // exception lets the caller log the real WebView2 error type and message.
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Sets a bool setting by name only if the current SDK has a writable bool property with
        /// that name. If the property is missing or of another type, nothing happens and no error
        /// is raised.
        /// </summary>
        private static void SetOptionalWebViewSetting(object target, string name, bool value)
        {
            try
            {
                var property = target.GetType().GetProperty(name);
                if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
                    property.SetValue(target, value, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the identity and file location of the WinForms and Core WebView2 assemblies to
        /// the debug log, to show which copies were loaded.
        /// </summary>
        private static void LogWebViewAssemblies()
        {
            try
            {
                var a = typeof(WebView2).Assembly;
                var b = typeof(CoreWebView2Environment).Assembly;
                VideoEgitimleriCommands.TryVideoDebugLog(
                    "VIDEO WEBVIEW2 WinForms " + a.FullName + " | " + a.Location);
                VideoEgitimleriCommands.TryVideoDebugLog(
                    "VIDEO WEBVIEW2 Core " + b.FullName + " | " + b.Location);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets up the player view completely, including its script, then the playlist view. The
        /// scripts are registered before any navigation because
        /// AddScriptToExecuteOnDocumentCreatedAsync affects only documents created afterwards. Any
        /// exception from either view ends in the catch block, which shows messages in both panes.
        /// </summary>
        private async void InitializeWebViewsAsync()
        {
            try
            {
                // Both views use this folder, so they share one browser profile with cookies and
                // cache under LocalApplicationData\valmeTia\WebView2.
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "valmeTia",
                    "WebView2");

                System.IO.Directory.CreateDirectory(userDataFolder);

                VideoEgitimleriCommands.TryVideoDebugLog(
                    "VIDEO WEBVIEW2 INIT | CreateAsync starting");

                // WebView2 ana thread'te başlatılıyor.
                VideoWebView2EmbeddedBootstrap.PrepareNativeLoader();
                LogWebViewAssemblies();

                await EnsureWebViewCompatAsync(_playerWebView, userDataFolder);
                ConfigurePlayerWebView();
                await _playerWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(VideoOnlyScript);

                await EnsureWebViewCompatAsync(_playlistWebView, userDataFolder);
                ConfigurePlaylistWebView();
                await _playlistWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PlaylistOnlyScript);

                // The palette may have been hidden while setup was awaiting, so the category is
                // applied only if it is still visible; otherwise both views are blanked.
                if (VideoEgitimleriPalette.IsPaletteVisible)
                    ApplyCurrentCategory(true);
                else
                    StopAllMediaForPaletteHide();
            }
            catch (Exception ex)
            {
                // Cleared so Yenile or the next EnsureInitialized call can start the setup again.
                _initializationStarted = false;

                var technicalMessage = ex.GetType().Name + " - " + ex.Message;
                VideoEgitimleriCommands.TryVideoDebugLog(
                    "VIDEO WEBVIEW2 INIT FAILED | " + technicalMessage);

                ShowPlayerMessage(
                    "Civil 3D içi video oynatıcı başlatılamadı.\r\n\r\n" +
                    "Video bağlantılarının korunması için harici tarayıcıda açma devre dışıdır.\r\n\r\n" +
                    "WebView2 Runtime kurulumunu/güncellemesini kontrol edip Yenile düğmesine basın.\r\n\r\n" +
                    "Teknik bilgi: " + technicalMessage);

                ShowPlaylistMessage("WebView2 kullanılamıyor. Harici tarayıcıda açma devre dışıdır.");

                VideoEgitimleriBrowserFallback.Show(technicalMessage);
            }
        }

        /// <summary>
        /// Turns off dev tools, the status bar, default context menus and browser accelerator keys
        /// for the player view, and keeps zoom on. The accelerator-key setting is applied only when
        /// the SDK exposes it.
        /// </summary>
        private void ConfigurePlayerWebView()
        {
            _playerWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _playerWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _playerWebView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            _playerWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            SetOptionalWebViewSetting(
                _playerWebView.CoreWebView2.Settings,
                "AreBrowserAcceleratorKeysEnabled",
                false);

            // Marking the request handled without supplying a new window means no popup window is
            // opened.
            _playerWebView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Video açılışını bilinçli olarak player WebView2 içinde tutuyoruz.
                // Civil 3D dışındaki renderer tekrar açılmasını engelliyoruz.
                args.Handled = true;
            };

            // After a renderer crash the player view is replaced by a message; the user must press
            // Yenile to recover.
            _playerWebView.CoreWebView2.ProcessFailed += (_, __) =>
            {
                ShowPlayerMessage("Video işlemi beklenmedik şekilde kapandı. Yenile düğmesine basın.");
            };
        }

        /// <summary>
        /// Same settings as the player view, and it also wires the message handler and a navigation
        /// hook. The hook restarts the first-video probe and re-sends the search for each loaded
        /// page.
        /// </summary>
        private void ConfigurePlaylistWebView()
        {
            _playlistWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _playlistWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _playlistWebView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            _playlistWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            SetOptionalWebViewSetting(
                _playlistWebView.CoreWebView2.Settings,
                "AreBrowserAcceleratorKeysEnabled",
                false);

            _playlistWebView.CoreWebView2.WebMessageReceived += PlaylistWebView_WebMessageReceived;

            // A new document starts without the filter query, so the current search text is
            // applied again. The probe is restarted here only while a first video is still
            // awaited, which resets its tick count for the new page.
            _playlistWebView.CoreWebView2.NavigationCompleted += (_, __) =>
            {
                if (_waitingForFirstVideo)
                    StartFirstVideoProbe();
                ApplySearchAsync();
            };

            _playlistWebView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Sağ playlist içinde ilgisiz YouTube sayfası açılmasını da engelliyoruz.
                args.Handled = true;
            };

            // After a crash the list is replaced by a message; the player view is not affected.
            _playlistWebView.CoreWebView2.ProcessFailed += (_, __) =>
            {
                ShowPlaylistMessage("Playlist görünümü kapandı. Yenile düğmesine basın.");
            };
        }

        // Kategori değiştiğinde eski playlist WebView2'den gelecek PLAY/FIRST
        // gecikmeli mesajı yeni kategoriyi sessizce etkileyemesin.
        private bool IsPlaylistWebViewOnCurrentPlaylist()
        {
            if (_playlistWebView.CoreWebView2 == null || string.IsNullOrWhiteSpace(_currentPlaylistId))
                return false;

            var source = _playlistWebView.CoreWebView2.Source ?? string.Empty;
            var sourceListId = ExtractPlaylistId(source);
            return !string.IsNullOrWhiteSpace(sourceListId)
                && string.Equals(sourceListId, _currentPlaylistId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sorts page messages by prefix. SEARCHCOUNT updates the counter, PLAY opens the clicked
        /// video, and FIRST opens the playlist's first video only while one is still awaited. Each
        /// kind is ignored when the view is not on the current playlist.
        /// </summary>
        private void PlaylistWebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;

            try
            {
                // Non-string messages make this call throw, and such messages are ignored.
                message = e.TryGetWebMessageAsString();
            }
            catch
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(message))
                return;

            if (message.StartsWith("SEARCHCOUNT:", StringComparison.Ordinal))
            {
                if (!IsPlaylistWebViewOnCurrentPlaylist())
                    return;
                var count = message.Substring("SEARCHCOUNT:".Length).Trim();
                // Valid counts such as "12/340" are short; a longer payload is not shown.
                if (count.Length <= 16) _searchCount.Text = count;
                return;
            }

            if (message.StartsWith("PLAY:", StringComparison.Ordinal))
            {
                if (!IsPlaylistWebViewOnCurrentPlaylist())
                    return;
                var playId = message.Substring("PLAY:".Length).Trim();

                if (!string.IsNullOrWhiteSpace(playId))
                {
                    // A click ends any pending auto-open, so a later FIRST message or probe result
                    // cannot replace the chosen video.
                    _waitingForFirstVideo = false;
                    StopFirstVideoProbe();
                    NavigateToVideo(playId);
                }

                return;
            }

            // FIRST is checked only while _waitingForFirstVideo is true. After the first video has
            // been opened, or the user has chosen one, further FIRST messages have no effect.
            if (message.StartsWith("FIRST:", StringComparison.Ordinal) && _waitingForFirstVideo)
            {
                if (!IsPlaylistWebViewOnCurrentPlaylist())
                    return;
                var firstId = message.Substring("FIRST:".Length).Trim();

                if (!string.IsNullOrWhiteSpace(firstId))
                {
                    _waitingForFirstVideo = false;
                    StopFirstVideoProbe();
                    NavigateToVideo(firstId);
                }
            }
        }

        /// <summary>
        /// One probe step. It stops when no first video is awaited any more, skips while a previous
        /// step is still running, and skips without counting when the probe's playlist differs from
        /// the current one. It gives up after 45 steps and otherwise runs the probe script in the
        /// playlist page.
        /// </summary>
        private async void FirstVideoProbeTimer_Tick(object sender, EventArgs e)
        {
            if (!_waitingForFirstVideo || _playlistWebView.CoreWebView2 == null)
            {
                StopFirstVideoProbe();
                return;
            }

            if (_firstVideoProbeBusy)
                return;

            string expectedPlaylistId = _firstVideoProbePlaylistId;
            if (string.IsNullOrWhiteSpace(expectedPlaylistId)
                || !string.Equals(expectedPlaylistId, _currentPlaylistId, StringComparison.Ordinal))
            {
                return;
            }

            _firstVideoProbeCount++;
            // At 700 ms per tick, 45 ticks give the page about 31.5 seconds before the user is
            // asked to pick a video by hand.
            if (_firstVideoProbeCount > 45)
            {
                StopFirstVideoProbe();
                ShowPlayerMessage("İlk video otomatik açılamadı. Sağdaki listeden bir videoya tıklayın.");
                return;
            }

            _firstVideoProbeBusy = true;
            try
            {
                // Makes the id safe inside a single-quoted JS string. Backslashes are doubled
                // first so the escapes added for quotes are not doubled afterwards; for example
                // a'b becomes a\'b.
                string safePlaylistId = expectedPlaylistId.Replace("\\", "\\\\").Replace("'", "\\'");
                // Returns an empty string when the page's own list parameter differs from the
                // expected one. Otherwise it walks the selectors in order: a link whose list
                // equals the expected id wins, and failing that the first visible link with a v
                // parameter in that selector group is used. As a last step it scans all watch
                // links the same way.
                string probeScript = @"
(function () {
    var expected = '" + safePlaylistId + @"';

    function parse(href, key) {
        try {
            var u = new URL(href || '', location.href);
            return u.searchParams.get(key) || '';
        } catch (e) {
            return '';
        }
    }

    var pageList = parse(location.href, 'list');
    if (expected && pageList && pageList !== expected)
        return '';

    var selectors = [
        'ytd-playlist-video-renderer a#video-title',
        'ytd-playlist-video-renderer a[href*=""watch?v=""]',
        'ytd-playlist-panel-video-renderer a[href*=""watch?v=""]',
        'yt-lockup-view-model a[href*=""watch?v=""]',
        'a#video-title[href*=""watch?v=""]',
        'a[href*=""watch?v=""][href*=""list=""]'
    ];

    function inspectLinks(nodes, requireExpectedList) {
        var fallback = '';
        for (var i = 0; i < nodes.length; i++) {
            var href = nodes[i].href || nodes[i].getAttribute('href') || '';
            var id = parse(href, 'v');
            if (!id)
                continue;

            var linkList = parse(href, 'list');
            if (expected && linkList === expected)
                return id;

            if (!requireExpectedList && !fallback) {
                try {
                    var r = nodes[i].getBoundingClientRect();
                    if (r.width > 0 && r.height > 0)
                        fallback = id;
                } catch (e) { }
            }
        }
        return fallback;
    }

    for (var s = 0; s < selectors.length; s++) {
        var found = inspectLinks(document.querySelectorAll(selectors[s]), false);
        if (found)
            return found;
    }

    // YouTube yeni bir renderer kullanırsa da gerçek video linki watch?v=... kalır.
    return inspectLinks(document.querySelectorAll('a[href*=""watch?v=""]'), false);
})();";

                string scriptResult = await _playlistWebView.CoreWebView2.ExecuteScriptAsync(probeScript);
                string detectedId = DecodeWebViewScriptString(scriptResult);

                // State can change during the await, for example through a category switch or a
                // PLAY message. The result is used only if the same playlist is still current and
                // still the probe's target.
                if (!_waitingForFirstVideo
                    || !string.Equals(expectedPlaylistId, _currentPlaylistId, StringComparison.Ordinal)
                    || !string.Equals(expectedPlaylistId, _firstVideoProbePlaylistId, StringComparison.Ordinal))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(detectedId))
                {
                    _waitingForFirstVideo = false;
                    StopFirstVideoProbe();
                    NavigateToVideo(detectedId);
                }
            }
            catch
            {
                // Playlist DOM'u yönlendirme sırasında geçici olarak değişebilir;
                // bir sonraki tick yeniden dener.
            }
            finally
            {
                _firstVideoProbeBusy = false;
            }
        }

        /// <summary>
        /// Turns an ExecuteScriptAsync result into a plain string. null, undefined and an empty
        /// JSON string become empty; a quoted value such as "\"abc\"" becomes abc. Only \" and \\
        /// are unescaped, and other JSON escapes are left as they are.
        /// </summary>
        private static string DecodeWebViewScriptString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = value.Trim();

            if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "undefined", StringComparison.OrdinalIgnoreCase)
                || value == "\"\"")
            {
                return string.Empty;
            }

            // ExecuteScriptAsync çoğu zaman sonucu JSON string literal olarak verir.
            // Örn: "abc123" ya da çift tırnaklı içeride escaped karakterler olabilir.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2);

            value = value
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\");

            return value.Trim();
        }

        /// <summary>
        /// Records the playlist the probe belongs to and resets its counters. Stop followed by
        /// Start restarts the interval, so the first tick comes a full 700 ms after the call.
        /// </summary>
        private void StartFirstVideoProbe()
        {
            _firstVideoProbePlaylistId = _currentPlaylistId ?? string.Empty;
            _firstVideoProbeCount = 0;
            _firstVideoProbeBusy = false;

            if (_firstVideoProbeTimer != null)
            {
                _firstVideoProbeTimer.Stop();
                _firstVideoProbeTimer.Start();
            }
        }

        /// <summary>
        /// Also clears the probe's playlist id, so any tick result that arrives later fails the id
        /// check and is discarded.
        /// </summary>
        private void StopFirstVideoProbe()
        {
            if (_firstVideoProbeTimer != null)
                _firstVideoProbeTimer.Stop();

            _firstVideoProbeBusy = false;
            _firstVideoProbePlaylistId = string.Empty;
        }

        /// <summary>
        /// Loads the curriculum and keeps active, named categories that the license allows,
        /// replacing the combo items with them. The previous selection is kept when a category with
        /// the same name (case-insensitive) is still present; otherwise the first item is selected.
        /// The category is then applied if both views are ready; otherwise a waiting message is
        /// shown.
        /// </summary>
        private async void ReloadCurriculum()
        {
            int reloadSerial = ++_curriculumReloadSerial;
            // Captured before the await so the selection can be restored by name after the list is
            // rebuilt.
            string previousName = _currentCategory?.Ad;

            VideoMufredatConfig loadedConfig;
            try
            {
                loadedConfig = await VideoMufredatStore.LoadForPlaybackAsync();
            }
            catch
            {
                // Müfredat yüklenemezse program çökmez; boş müfredata döner.
                loadedConfig = new VideoMufredatConfig();
            }

            // A newer reload or disposal during the await makes this result obsolete.
            if (IsDisposed || reloadSerial != _curriculumReloadSerial)
                return;

            _categories = loadedConfig.Kategoriler
                .Where(x => x != null
                    && x.Aktif
                    && !string.IsNullOrWhiteSpace(x.Ad)
                    && VideoLisansContext.CanWatch(x))
                .ToList();

            _suppressCategoryChange = true;

            try
            {
                _categoryCombo.Items.Clear();

                foreach (var item in _categories)
                    _categoryCombo.Items.Add(item);

                int selectedIndex = 0;

                if (!string.IsNullOrWhiteSpace(previousName))
                {
                    int found = _categories.FindIndex(x =>
                        String.Equals(
                            x.Ad,
                            previousName,
                            StringComparison.CurrentCultureIgnoreCase));

                    if (found >= 0)
                        selectedIndex = found;
                }

                if (_categoryCombo.Items.Count > 0)
                    _categoryCombo.SelectedIndex =
                        Math.Min(selectedIndex, _categoryCombo.Items.Count - 1);
                else
                    _categoryCombo.SelectedIndex = -1;
            }
            finally
            {
                _suppressCategoryChange = false;
            }

            // Read here because SelectedIndexChanged was suppressed during the refill and did not
            // update it.
            _currentCategory =
                _categoryCombo.SelectedItem as VideoMufredatKategori;

            if (_playerWebView.CoreWebView2 != null &&
                _playlistWebView.CoreWebView2 != null)
            {
                ApplyCurrentCategory(true);
            }
            else if (_currentCategory == null)
            {
                ShowPlayerMessage(GetNoActiveCategoryMessage());
                ShowPlaylistMessage("Aktif kategori yok.");
            }
            else
            {
                // The views are not ready yet, so the ids are worked out and the message panels
                // are shown; the category is applied when setup completes.
                _currentPlaylistId =
                    ExtractPlaylistId(_currentCategory.PlaylistUrl);

                _currentVideoId =
                    ExtractVideoId(_currentCategory.PlaylistUrl);

                ShowPlayerMessage(
                    "Civil içi oynatıcı hazırlanıyor. Video yalnızca zennorel.NET içinden açılır.");

                ShowPlaylistMessage(
                    "Kategori yüklendi. Civil içi oynatıcı hazır olduğunda video listesi kullanılabilir.");
            }
        }

        /// <summary>
        /// Chooses the message for an empty category list. The admin hint comes first, then the
        /// unverified license session, and otherwise the detected license type with the last server
        /// status when one exists.
        /// </summary>
        private static string GetNoActiveCategoryMessage()
        {
            if (VideoLisansContext.IsCurriculumAdmin)
                return "Bu lisans için gösterilecek aktif eğitim kategorisi bulunamadı. Müfredatı Düzenle düğmesiyle kategori ve S/P/F izinlerini kontrol edin.";

            if (!LicenseSession.SessionOk)
                return
                    "Video eğitimleri için lisans bilgisi henüz doğrulanmadı. " +
                    "zennorel.NET lisans oturumunu açtıktan sonra Yenile düğmesine basın.";

            var mesaj =
                "Bu lisans için erişilebilir eğitim kategorisi bulunamadı.\r\n\r\n" +
                "Algılanan lisans: " + VideoLisansContext.CurrentTypeText;
            if (!string.IsNullOrWhiteSpace(VideoMufredatStore.LastPlaybackStatus))
                mesaj += "\r\n\r\nSunucu durumu: " + VideoMufredatStore.LastPlaybackStatus;
            return mesaj;
        }

        private static string GetMissingPlaylistMessage()
        {
            if (VideoLisansContext.IsCurriculumAdmin)
            {
                return
                    "Bu kategori için playlist linki tanımlanmamış.\r\n\r\n" +
                    "Müfredatı Düzenle düğmesine basıp YouTube playlist linkini yapıştırın.";
            }

            return
                "Bu eğitim kategorisinin oynatma listesi tanımlanmamış.\r\n\r\n" +
                "Lütfen zennorel.NET'in güncel sürümünü yükleyin.";
        }

        /// <summary>
        /// A user selection clears the search text and the counter before showing the new playlist.
        /// Clearing the text also schedules an empty search 230 ms later.
        /// </summary>
        private void CategoryCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressCategoryChange)
                return;

            _currentCategory =
                _categoryCombo.SelectedItem
                as VideoMufredatKategori;

            _searchBox.Clear();
            _searchCount.Text = "";

            ApplyCurrentCategory(true);
        }

        private void ApplyCurrentCategory(bool autoPlayFirst)
        {
            StopFirstVideoProbe();
            _currentVideoId = string.Empty;
            _currentPlaylistId = string.Empty;
            // Set before the checks so that every early exit leaves the correct waiting state; the
            // permission branch clears it explicitly.
            _waitingForFirstVideo = autoPlayFirst;

            if (_currentCategory == null)
            {
                ShowPlayerMessage(GetNoActiveCategoryMessage());
                ShowPlaylistMessage("Aktif kategori yok.");
                return;
            }

            if (!VideoLisansContext.CanWatch(_currentCategory))
            {
                _waitingForFirstVideo = false;
                StopFirstVideoProbe();
                ShowPlayerMessage(
                    "Bu eğitim kategorisi mevcut lisansınız için yetkili değil.\r\n\r\n" +
                    "Algılanan lisans: " + VideoLisansContext.CurrentTypeText);
                ShowPlaylistMessage("Bu kategori için video izleme yetkiniz yok.");
                return;
            }

            _currentPlaylistId =
                ExtractPlaylistId(_currentCategory.PlaylistUrl);

            if (string.IsNullOrWhiteSpace(_currentPlaylistId))
            {
                string mesaj = GetMissingPlaylistMessage();

                ShowPlayerMessage(mesaj);
                ShowPlaylistMessage(mesaj);
                return;
            }

            if (_playlistWebView.CoreWebView2 == null)
            {
                ShowPlaylistMessage("Oynatma listesi hazırlanıyor…");
                return;
            }

            ShowPlaylistBrowser();
            // The playlist always opens through the clean playlist URL, whatever form the category
            // link had.
            _playlistWebView.CoreWebView2.Navigate(
                BuildPlaylistUrl(_currentPlaylistId));

            if (autoPlayFirst)
            {
                string firstVideoId =
                    ExtractVideoId(_currentCategory.PlaylistUrl);

                if (!string.IsNullOrWhiteSpace(firstVideoId))
                {
                    _waitingForFirstVideo = false;
                    StopFirstVideoProbe();
                    NavigateToVideo(firstVideoId);
                }
                else
                {
                    // Linkte video yoksa playlist yüklenince ilk video bulunup açılır.
                    ShowPlayerMessage(
                        "Kategori yükleniyor… İlk video birazdan açılacak.");
                    // The probe starts right away; NavigationCompleted restarts it for the loaded
                    // page while a first video is still awaited.
                    StartFirstVideoProbe();
                }
            }
            else
            {
                StopFirstVideoProbe();
            }
        }

        /// <summary>
        /// Re-applies the selected category with auto-open when both views are ready. Otherwise it
        /// only starts setup if none is in progress.
        /// </summary>
        private void ReloadSelectedCategory()
        {
            if (_playerWebView.CoreWebView2 == null ||
                _playlistWebView.CoreWebView2 == null)
            {
                if (!_initializationStarted)
                    EnsureInitialized();

                return;
            }

            ApplyCurrentCategory(true);
        }

        /// <summary>
        /// Opens a video in the player view. A request for the same URL within 3 seconds of the
        /// last one is ignored, so a PLAY and a FIRST message for the same video load it once. The
        /// check requires a non-negative gap, so a clock set back does not block navigation.
        /// </summary>
        private void NavigateToVideo(string videoId)
        {
            if (string.IsNullOrWhiteSpace(videoId))
                return;

            if (_playerWebView.CoreWebView2 == null)
                return;

            string videoUrl = BuildVideoUrl(
                videoId,
                _currentPlaylistId);

            DateTime now = DateTime.UtcNow;

            // With the stored time at DateTime.MinValue after a stop or hide, the gap is huge and
            // the guard never applies.
            double secondsSinceLastRequest =
                (now - _lastPlayerNavigationUtc).TotalSeconds;

            if (string.Equals(
                    _lastPlayerNavigationUrl,
                    videoUrl,
                    StringComparison.Ordinal) &&
                secondsSinceLastRequest >= 0 &&
                secondsSinceLastRequest < 3)
            {
                // Kısa sürede gelen iki PLAY/FIRST mesajı çift oynatma üretebiliyordu.
                // Üç saniye içinde aynı videoyu ikinci kez yüklemeyiz.
                return;
            }

            _currentVideoId = videoId;
            _lastPlayerNavigationUrl = videoUrl;
            _lastPlayerNavigationUtc = now;

            ShowPlayerBrowser();
            _playerWebView.CoreWebView2.Navigate(videoUrl);
        }

        private static string BuildVideoUrl(
            string videoId,
            string playlistId)
        {
            return
                "https://www.youtube.com/watch?v=" +
                Uri.EscapeDataString(videoId);
        }

        private static string BuildPlaylistUrl(string playlistId)
        {
            return
                "https://www.youtube.com/playlist?list=" +
                Uri.EscapeDataString(playlistId);
        }

        /// <summary>
        /// Reads the v parameter from the text after the first '?'. Keys match case-insensitively,
        /// a trailing #fragment is cut, and the value is URL-decoded. Text without '?' or ending
        /// right after it gives an empty string, so a bare id is not accepted here.
        /// </summary>
        private static string ExtractVideoId(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            text = text.Trim();

            int queryStart = text.IndexOf('?');

            if (queryStart < 0 ||
                queryStart >= text.Length - 1)
            {
                return string.Empty;
            }

            string query = text.Substring(queryStart + 1);

            string[] parts = query.Split('&');

            foreach (string part in parts)
            {
                int equalIndex = part.IndexOf('=');

                // Parts without '=' or with an empty key, such as "&&" or "=x", are skipped.
                if (equalIndex <= 0)
                    continue;

                string key = part.Substring(0, equalIndex);

                if (!String.Equals(
                        key,
                        "v",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value =
                    part.Substring(equalIndex + 1);

                int hashIndex = value.IndexOf('#');

                if (hashIndex >= 0)
                    value = value.Substring(0, hashIndex);

                return Uri.UnescapeDataString(value).Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts either a bare id or a URL. Text with none of / ? &amp; = is returned as the id
        /// itself, for example XYZ. Otherwise the list parameter is read the same way
        /// ExtractVideoId reads v. Text without '?' is parsed whole, so list=XYZ also gives XYZ.
        /// </summary>
        private static string ExtractPlaylistId(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            text = text.Trim();

            if (!text.Contains("/") &&
                !text.Contains("?") &&
                !text.Contains("&") &&
                !text.Contains("="))
            {
                return text;
            }

            int queryStart = text.IndexOf('?');

            string query =
                queryStart >= 0 && queryStart < text.Length - 1
                    ? text.Substring(queryStart + 1)
                    : text;

            string[] parts = query.Split('&');

            foreach (string part in parts)
            {
                int equalIndex = part.IndexOf('=');

                if (equalIndex <= 0)
                    continue;

                string key = part.Substring(0, equalIndex);

                if (!String.Equals(
                        key,
                        "list",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value =
                    part.Substring(equalIndex + 1);

                int hashIndex = value.IndexOf('#');

                if (hashIndex >= 0)
                    value = value.Substring(0, hashIndex);

                return Uri.UnescapeDataString(value).Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Blanks only the player view; the playlist stays usable so another video can be clicked.
        /// Clearing the last-navigation record lets the same video be opened again at once.
        /// </summary>
        private void StopPlayback()
        {
            _waitingForFirstVideo = false;
            StopFirstVideoProbe();
            _lastPlayerNavigationUrl = string.Empty;
            _lastPlayerNavigationUtc = DateTime.MinValue;

            if (_playerWebView.CoreWebView2 != null)
                _playerWebView.CoreWebView2.Navigate("about:blank");

            ShowPlayerMessage(
                "Video durduruldu. Sağdaki listeden başka bir video seçebilirsiniz.");
        }

        /// <summary>
        /// Keeps one editor window. A second click brings the open window to the front. The
        /// editor's callback reloads the curriculum, switching to the UI thread first when it is
        /// called from another thread.
        /// </summary>
        private void OpenCurriculumEditor()
        {
            if (!VideoLisansContext.IsCurriculumAdmin)
                return;

            if (_editorForm != null &&
                !_editorForm.IsDisposed)
            {
                _editorForm.Activate();
            }
            else
            {
                _editorForm = new VideoMufredatDuzenleyiciForm(() =>
                {
                    if (IsDisposed)
                        return;

                    if (InvokeRequired)
                        BeginInvoke(new MethodInvoker(ReloadCurriculum));
                    else
                        ReloadCurriculum();
                });

                _editorForm.FormClosed += (_, __) =>
                {
                    _editorForm = null;
                };

                _editorForm.Show();
                _editorForm.Activate();
            }
        }

        /// <summary>
        /// Shows the view over its message panel; called right before each navigation.
        /// </summary>
        private void ShowPlayerBrowser()
        {
            _playerMessagePanel.Visible = false;
            _playerWebView.Visible = true;
            _playerWebView.BringToFront();
        }

        private void ShowPlaylistBrowser()
        {
            _playlistMessagePanel.Visible = false;
            _playlistWebView.Visible = true;
            _playlistWebView.BringToFront();
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it queues itself with BeginInvoke and
        /// returns, so the label and visibility are changed only on the UI thread.
        /// </summary>
        private void ShowPlayerMessage(string message)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(
                    new Action<string>(ShowPlayerMessage),
                    message);

                return;
            }

            _playerMessageLabel.Text = message;
            _playerWebView.Visible = false;
            _playerMessagePanel.Visible = true;
            _playerMessagePanel.BringToFront();
        }

        /// <summary>
        /// Same thread handling as ShowPlayerMessage, applied to the playlist pane.
        /// </summary>
        private void ShowPlaylistMessage(string message)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(
                    new Action<string>(ShowPlaylistMessage),
                    message);

                return;
            }

            _playlistMessageLabel.Text = message;
            _playlistWebView.Visible = false;
            _playlistMessagePanel.Visible = true;
            _playlistMessagePanel.BringToFront();
        }

        /// <summary>
        /// Sets the first splitter position from the real width. The right panel gets a third of
        /// the usable width, kept between 220 and 390 px but never leaving the player less than 80
        /// px. With a total of 906 and a 6 px splitter, 900 is usable: 900/3 = 300 for the right
        /// and 600 for the player; with both min sizes at 25, the limits are 25 and 875, so the
        /// distance is 600.
        /// </summary>
        private void ConfigureInitialSplitter()
        {
            if (_splitConfigured || _contentSplit == null || _contentSplit.IsDisposed)
                return;

            int totalWidth = _contentSplit.ClientSize.Width;
            int splitterWidth = Math.Max(1, _contentSplit.SplitterWidth);
            int usableWidth = totalWidth - splitterWidth;

            // Palet ilk açıldığında henüz gerçek genişlik yoksa boş bırak.
            if (usableWidth < 160)
                return;

            // Sağ panel en fazla 390 px, normalde en az 220 px olsun;
            // çok dar palette sol player için de en az 80 px kalsın.
            int rightWidth = Math.Min(
                390,
                Math.Max(220, usableWidth / 3));

            // Narrow case: with a usable width of 200, the first step gives 220, and this step
            // lowers it to max(80, 120) = 120, leaving 80 for the player.
            rightWidth = Math.Min(
                rightWidth,
                Math.Max(80, usableWidth - 80));

            int playerWidth = usableWidth - rightWidth;

            int p1Min = Math.Max(0, _contentSplit.Panel1MinSize);
            int p2Min = Math.Max(0, _contentSplit.Panel2MinSize);

            int maxDistance = totalWidth - p2Min - splitterWidth;

            int minDistance = p1Min;

            // If the panel minimum sizes do not fit the current width, the method returns without
            // setting the flag and a later size change tries again.
            if (maxDistance < minDistance)
                return;

            int distance = Math.Max(
                minDistance,
                Math.Min(maxDistance, playerWidth));

            try
            {
                _contentSplit.SplitterDistance = distance;
                _splitConfigured = true;
            }
            catch (InvalidOperationException)
            {
                // Panel gerçekten gizliyse bu oturumda tekrar dene.
                _splitConfigured = false;
            }
        }

        /// <summary>
        /// Stops and detaches both timers first so no tick or search runs during teardown. Both
        /// views are blanked before disposal so playback stops, and an open editor window is
        /// closed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _waitingForFirstVideo = false;
                _firstVideoProbePlaylistId = string.Empty;

                if (_firstVideoProbeTimer != null)
                {
                    _firstVideoProbeTimer.Stop();
                    _firstVideoProbeTimer.Tick -= FirstVideoProbeTimer_Tick;
                    _firstVideoProbeTimer.Dispose();
                }

                _searchTimer.Stop();
                _searchTimer.Dispose();

                // Paletin kapatılması WebView2'yi doğrudan yok etmeden önce sesi kes.
                StopAndBlankWebView(_playerWebView);
                StopAndBlankWebView(_playlistWebView);

                if (_editorForm != null && !_editorForm.IsDisposed)
                    _editorForm.Close();
                _playerWebView?.Dispose();
                _playlistWebView?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the toolbar a flat dark look. Begin, middle and end of each gradient use the same
        /// color, so no gradient is drawn; hover and pressed states use two lighter greys.
        /// </summary>
        private sealed class DarkToolStripColorTable
            : ProfessionalColorTable
        {
            public override Color ToolStripGradientBegin
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color ToolStripGradientMiddle
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color ToolStripGradientEnd
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color ButtonSelectedHighlight
            {
                get { return Color.FromArgb(70, 70, 74); }
            }

            public override Color ButtonSelectedGradientBegin
            {
                get { return Color.FromArgb(70, 70, 74); }
            }

            public override Color ButtonSelectedGradientEnd
            {
                get { return Color.FromArgb(70, 70, 74); }
            }

            public override Color ButtonPressedGradientBegin
            {
                get { return Color.FromArgb(90, 90, 94); }
            }

            public override Color ButtonPressedGradientEnd
            {
                get { return Color.FromArgb(90, 90, 94); }
            }

            public override Color SeparatorDark
            {
                get { return Color.FromArgb(90, 90, 94); }
            }

            public override Color SeparatorLight
            {
                get { return Color.FromArgb(90, 90, 94); }
            }
        }
    }
}
