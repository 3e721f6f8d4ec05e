// The launcher's page: sends the user's commands through window.chrome.webview and shows the
// config, state and progress that the launcher posts back.
var TEXT = {
  ru: {
    play: 'Играть', quickUpdate: 'Обновить', fullUpdate: 'Проверить файлы', pause: 'Пауза', resume: 'Продолжить',
    language: 'Язык', threads: 'Потоки', speedLimit: 'Скорость, КБ/с (0 — без предела)', autoUpdate: 'Обновлять при запуске',
    save: 'Сохранить', left: 'осталось', errors: 'ошибки', mb: 'МБ', kbs: 'КБ/с', s: 'с', starting: 'Запуск', checking: 'Проверка обновлений',
    updatingLauncher: 'Обновление лаунчера', verifying: 'Проверка файлов', downloading: 'Загрузка', paused: 'Пауза',
    ready: 'Готово', needsUpdate: 'Нужно обновление', offline: 'Нет связи', error: 'Ошибка', idle: 'Остановлено',
    err_corrupt: 'данные сервера повреждены', err_unreachable: 'сервер недоступен',
    err_unreachable_offline: 'сервер недоступен, играть можно', err_gameRunning: 'закройте игру',
    err_failedFiles: 'не загружено файлов:', err_noSpace: 'мало места, нужно ГБ:', err_generic: 'сбой:',
    err_gameStart: 'игра не запустилась:'
  },
  en: {
    play: 'Play', quickUpdate: 'Update', fullUpdate: 'Check files', pause: 'Pause', resume: 'Resume',
    language: 'Language', threads: 'Threads', speedLimit: 'Speed, KB/s (0 — no limit)', autoUpdate: 'Update on start',
    save: 'Save', left: 'left', errors: 'errors', mb: 'MB', kbs: 'KB/s', s: 's', starting: 'Starting', checking: 'Checking for updates',
    updatingLauncher: 'Updating the launcher', verifying: 'Checking files', downloading: 'Downloading', paused: 'Paused',
    ready: 'Ready', needsUpdate: 'Update needed', offline: 'Offline', error: 'Error', idle: 'Stopped',
    err_corrupt: 'the server data is damaged', err_unreachable: 'the server is unreachable',
    err_unreachable_offline: 'the server is unreachable, you can play', err_gameRunning: 'close the game first',
    err_failedFiles: 'files not downloaded:', err_noSpace: 'not enough disk space, GB needed:', err_generic: 'failure:',
    err_gameStart: 'the game did not start:'
  }
};
var config = null, state = { phase: 'starting' }, progress = null;

function $(id) { return document.getElementById(id); }
function send(cmd, fields) { var m = fields || {}; m.cmd = cmd; window.chrome.webview.postMessage(m); }
function t(key) { return TEXT[config ? config.settings.language : 'ru'][key] || key; }

function render() {
  var lang = config ? config.settings.language : 'ru', p = progress;
  document.querySelectorAll('[data-t]').forEach(function (e) { e.textContent = t(e.dataset.t); });
  if (config) {
    $('server').textContent = config.serverName + ' v' + config.version;
    $('notice').textContent = config.notice[lang] || '';
    $('links').innerHTML = '';
    config.links.forEach(function (l) {
      var a = $('links').appendChild(document.createElement('a'));
      a.textContent = l[lang] || l.id;
      a.onclick = function () { send('openLink', { id: l.id }); };
    });
  }
  $('status').textContent = t(state.phase) + (state.message ? ': ' + t(state.message) : '') + (state.detail ? ' ' + state.detail : '');
  $('play').disabled = !state.canPlay;
  $('pause').hidden = ['verifying', 'downloading', 'paused'].indexOf(state.phase) < 0;
  $('pause').textContent = t(state.phase === 'paused' ? 'resume' : 'pause');
  if (p && p.total > 0) {
    $('bar').value = p.done / p.total;
    $('progress').textContent = Math.round(p.done / 1048576) + ' / ' + Math.round(p.total / 1048576) + ' ' + t('mb') + ', ' +
      Math.round(p.bytesPerSec / 1024) + ' ' + t('kbs') + (p.etaSeconds >= 0 ? ', ' + t('left') + ' ' + p.etaSeconds + ' ' + t('s') : '') +
      (p.current ? ', ' + p.current : '') +
      (p.errors ? ', ' + t('errors') + ': ' + p.errors : '');
  }
}

window.chrome.webview.addEventListener('message', function (e) {
  var m = e.data, f = $('settings');
  if (m.type === 'config') {
    config = m;
    f.language.value = m.settings.language; f.threads.value = m.settings.threads;
    f.speedLimitKBs.value = m.settings.speedLimitKBs; f.autoUpdate.checked = m.settings.autoUpdate;
  }
  else if (m.type === 'state') state = m;
  else if (m.type === 'progress') progress = m;
  render();
});
$('header').onmousedown = function (e) { if (e.button === 0 && e.target.tagName !== 'BUTTON') send('drag'); };
['minimize', 'close', 'play', 'quickUpdate', 'fullUpdate'].forEach(function (id) { $(id).onclick = function () { send(id); }; });
$('pause').onclick = function () { send(state.phase === 'paused' ? 'resume' : 'pause'); };
$('settings').language.onchange = function (e) { send('setLanguage', { lang: e.target.value }); };
$('settings').onsubmit = function (e) {
  var f = e.target;
  e.preventDefault();
  send('saveSettings', { threads: +f.threads.value, speedLimitKBs: +f.speedLimitKBs.value, autoUpdate: f.autoUpdate.checked, language: f.language.value });
};
render();
send('ready');
