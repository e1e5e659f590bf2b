/* StormCMS administration script (web resource StormCMS.JavaScript.StormCMS.js, registered by DObjectDetail).
   The functions the CMS's generated markup calls where the page has no library for them:
   require(modules, callback) of the hover menus (StormCMSSystem.AddHoverMenu), jQuery's hoverIntent
   (the menus themselves) and overlay (PopupControl, the administration shown over a site page). */
if (typeof window.require !== 'function') {
    window.require = function (modules, callback) {
        if (window.jQuery) jQuery(callback); else window.addEventListener('load', function () { callback(); });
    };
}
if (window.jQuery) {
    (function ($) {
        if (!$.fn.hoverIntent) {
            $.fn.hoverIntent = function (options) {
                return this.each(function () {
                    var element = this, timer = null;
                    $(element).on('mouseenter', function () {
                        clearTimeout(timer);
                        options.over.call(element);
                    }).on('mouseleave', function () {
                        timer = setTimeout(function () { options.out.call(element); }, options.timeout || 0);
                    });
                });
            };
        }
        if (!$.fn.overlay) {
            $.fn.overlay = function () {
                var element = this;
                return { load: function () { element.show(); return this; }, close: function () { element.hide(); return this; } };
            };
        }
    })(window.jQuery);
}
