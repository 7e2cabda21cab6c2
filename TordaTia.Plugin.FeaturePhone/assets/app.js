// The widget: a list to choose from, an options menu on the left soft key, back on the right.
(function () {
  var list = document.getElementById('list');
  var menu = document.getElementById('menu');
  var status = document.getElementById('status');

  function setMenu(open) {
    menu.hidden = !open;
    Keypad.focus(open ? menu : list);
  }

  list.addEventListener('click', function (event) {
    if (event.target.tagName === 'BUTTON') status.textContent = 'You chose ' + event.target.textContent + '.';
  });
  menu.addEventListener('click', function (event) {
    if (event.target.getAttribute('data-action') === 'about') status.textContent = document.title + ', a Cloud Phone widget.';
    setMenu(false);
  });

  Keypad.start({
    root: function () { return menu.hidden ? list : menu; },
    onMenu: function () { setMenu(menu.hidden); },
    onBack: function () {
      if (menu.hidden) return false;
      setMenu(false);
      return true;
    }
  });
})();
