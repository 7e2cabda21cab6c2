// The D-pad and soft keys on Cloud Phone: the arrows move focus between what can be chosen, Enter
// chooses, the left soft key arrives as the Escape key and the right one as a 'back' event on window.
var Keypad = (function () {
  var choosable = 'button, a[href], input, select, textarea, [tabindex]:not([tabindex="-1"])';

  function items(root) {
    return Array.prototype.filter.call(root.querySelectorAll(choosable), function (element) {
      return !element.disabled;
    });
  }

  function move(root, step) {
    var list = items(root);
    if (list.length === 0) return;
    var at = list.indexOf(document.activeElement);
    var next = at < 0 ? 0 : (at + step + list.length) % list.length;
    list[next].focus();
    list[next].scrollIntoView({ block: 'nearest' });
  }

  // options.root() is where focus moves now; onMenu is the left soft key; onBack the right one,
  // returning true when it handled it, so the widget isn't left.
  function start(options) {
    document.addEventListener('keydown', function (event) {
      if (event.key === 'ArrowDown') move(options.root(), 1);
      else if (event.key === 'ArrowUp') move(options.root(), -1);
      else if (event.key === 'Escape' && options.onMenu) options.onMenu();
      else return;
      event.preventDefault();
    });
    window.addEventListener('back', function (event) {
      if (options.onBack && options.onBack()) event.preventDefault();
    });
    move(options.root(), 0);
  }

  return { start: start, focus: function (root) { move(root, 0); } };
})();
