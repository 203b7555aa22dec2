// The dashboard: one script, no framework. The key comes from the page's fragment, or after a
// reload from /api/dashboard-key; every POST sends it with a JSON body and the session cookie.
(function () {
  'use strict';
  var key = new URLSearchParams(location.hash.slice(1)).get('key') || '';
  var main = document.getElementById('main'), message = document.getElementById('message');

  // Each route's body fields. name = text, name[] = comma-separated list, name? = JSON boolean,
  // name?WORD = checkbox sending WORD when ticked, name?WORD/OTHER also sending OTHER when not,
  // name@ = file sent as base64, name@url = file sent as a data URL.
  var ROUTES = {
    'Members': {
      '/api/member/save': 'id originalId name phone card methods[] accessPassword start end plan planReason deviceIds[] notes amount currency',
      '/api/member/renew': 'id plan end amount currency', '/api/member/suspend': 'id', '/api/member/delete': 'id',
      '/api/member/sync': 'id deviceId', '/api/face-photo/upload': 'id deviceId webPort photo@'
    },
    'Plans and visits': {
      '/api/plan/create': 'name unit duration', '/api/plan/save': 'id name unit duration price currency enabled?true/false',
      '/api/plan/delete': 'id', '/api/defaults': 'plan', '/api/points/adjust': 'memberId delta reason',
      '/api/points/test-entry': 'memberId eventId kind'
    },
    'Devices': {
      '/api/device/save': 'id name adapter model location host port transport username password doorCount doorNames[] doorRights planTemplate timeSection capabilities[] icons[] department levelIds isReader akuApiProfile akuCardFormat akuCertificateFingerprint url token',
      '/api/connection/test-draft': 'id name adapter model host port transport username password doorCount doorNames[] doorRights akuApiProfile akuCardFormat akuCertificateFingerprint',
      '/api/connection/certificate': 'host transport port', '/api/connection/test': 'deviceId',
      '/api/device/icons': 'deviceId icons[]', '/api/device/connection-status': '',
      '/api/device/entry-monitor': 'deviceId enabled?true/false readers', '/api/zk/probe': 'host port confirm?true'
    },
    'Sync and import': {
      '/api/sync/send': 'deviceId memberId', '/api/sync/verify': 'deviceId memberId', '/api/sync/read': 'deviceId',
      '/api/sync/import': 'token ids[] confirm?true'
    },
    'Doors, archive and enrollment': {
      '/api/doors/list': 'deviceId', '/api/door/open': 'deviceId doorId seconds confirm?true', '/api/door/state': 'deviceId doorId',
      '/api/archive': 'deviceId sn from to page', '/api/enrollment/capabilities': 'deviceId webPort',
      '/api/enrollment/collect': 'deviceId webPort method memberId finger'
    },
    'Club, staff and maintenance': {
      '/api/gym/save': 'name address phone logo@url', '/api/user/save': 'name password role enabled?true/false permissions[]',
      '/api/maintenance/backup': '', '/api/maintenance/reset': 'confirmation'
    },
    'Recovery email': {
      '/api/recovery/profile': '', '/api/recovery/settings': 'save?yes enabled?true/false host port from username password clearPassword?true',
      '/api/recovery/send': 'purpose email', '/api/recovery/enroll': 'challengeId email code'
    },
    'Updates': {
      '/api/update/status': '', '/api/update/preferences': 'save?yes automatic?true/false', '/api/update/check': '',
      '/api/update/download': '', '/api/update/install': 'confirmed?yes'
    },
    'Mobile portal': {
      '/api/mobile/config': '', '/api/mobile/settings': 'enabled?true/false publicOrigin notifications?true',
      '/api/mobile/link': 'memberId language', '/api/mobile/revoke': 'memberId language', '/api/mobile/test-member': 'language'
    },
    'Online': {
      '/api/online/status': '', '/api/online/save': 'enabled?true/false adminName adminPassword', '/api/online/staff': 'users[]',
      '/api/online/management': 'enabled?true/false', '/api/online/assignment': '', '/api/online/check': '',
      '/api/online/provision': '', '/api/online/sync': ''
    }
  };

  function el(tag, props, children) {
    var node = document.createElement(tag);
    Object.keys(props || {}).forEach(function (k) { if (k === 'text') node.textContent = props[k]; else node.setAttribute(k, props[k]); });
    (children || []).forEach(function (c) { if (c) node.appendChild(c); });
    return node;
  }
  function show(text, isError) { message.textContent = text; message.className = isError ? 'error' : ''; }

  function post(path, body) {
    return fetch(path, { method: 'POST', credentials: 'same-origin', headers: { 'Content-Type': 'application/json', 'X-Gym-Key': key }, body: JSON.stringify(body || {}) })
      .then(function (r) { return r.json().then(function (data) { if (!r.ok) throw new Error(data.error || ('HTTP ' + r.status)); return data; }); });
  }
  function getJson(path, headers) { return fetch(path, { credentials: 'same-origin', headers: headers || {} }).then(function (r) { return r.json(); }); }

  // A reply carrying a file is offered for saving; any other reply is shown as it came.
  function offer(reply) {
    if (!reply || !reply.fileName || !(reply.base64 || reply.content)) return false;
    var bytes = reply.base64 ? Uint8Array.from(atob(reply.base64), function (c) { return c.charCodeAt(0); }) : reply.content;
    var link = el('a', { href: URL.createObjectURL(new Blob([bytes])), download: reply.fileName, text: 'Save ' + reply.fileName, id: 'download' });
    message.textContent = (reply.message || '') + ' '; message.className = ''; message.appendChild(link);
    return true;
  }

  // Builds a form from a route's field list; submit posts it, shows the reply and reads the state again.
  function form(path, spec, after) {
    var fields = spec.split(' ').filter(Boolean), inputs = {};
    var f = el('form', { 'data-route': path }, [el('strong', { text: path + ' ' })]);
    fields.forEach(function (field) {
      var name = field.replace(/(\[\]|\?.*|@url|@)$/, ''), input;
      if (/\?/.test(field)) input = el('input', { type: 'checkbox', name: name });
      else if (/@/.test(field)) input = el('input', { type: 'file', name: name });
      else input = el('input', { name: name, type: /password/i.test(name) ? 'password' : 'text' });
      inputs[field] = input;
      f.appendChild(el('label', { text: name + (/\[\]$/.test(field) ? ' (comma-separated) ' : ' ') }, [input]));
    });
    f.appendChild(el('button', { type: 'submit', text: 'Send' }));
    f.addEventListener('submit', function (e) {
      e.preventDefault();
      var body = {};
      Promise.all(fields.map(function (field) {
        var input = inputs[field], name = input.name;
        if (/\[\]$/.test(field)) body[name] = input.value.split(',').map(function (s) { return s.trim(); }).filter(Boolean);
        else if (/\?/.test(field)) {
          var words = field.split('?')[1].split('/');
          if (!words[0]) body[name] = input.checked; else if (input.checked || words[1]) body[name] = words[input.checked ? 0 : 1];
        }
        else if (/@/.test(field)) {
          if (!input.files[0]) return null;
          return new Promise(function (done) {
            var reader = new FileReader();
            reader.onload = function () { body[name] = /@url$/.test(field) ? reader.result : reader.result.split(',')[1]; done(); };
            reader.readAsDataURL(input.files[0]);
          });
        } else if (input.value !== '') body[name] = input.value;
        return null;
      })).then(function () { return post(path, body); })
        .then(function (reply) { if (!offer(reply)) show(path + ': ' + JSON.stringify(reply, null, 1)); return after && after(reply); })
        .catch(function (err) { show(path + ': ' + err.message, true); });
    });
    return f;
  }

  function table(title, rows) {
    rows = rows || [];
    var section = el('section', {}, [el('h3', { text: title + ' (' + rows.length + ')' })]);
    if (!rows.length) return section;
    var columns = Object.keys(rows[0]);
    var cell = function (v) { return el('td', { text: v === null || v === undefined ? '' : typeof v === 'object' ? JSON.stringify(v) : String(v) }); };
    section.appendChild(el('table', {}, [el('tr', {}, columns.map(function (c) { return el('th', { text: c }); }))].concat(
      rows.map(function (r) { return el('tr', {}, columns.map(function (c) { return cell(r[c]); })); }))));
    return section;
  }
  function block(title, value) { return table(title, value ? Object.keys(value).map(function (k) { return { name: k, value: value[k] }; }) : []); }

  function signedIn(state) {
    main.textContent = '';
    document.getElementById('who').textContent = state.user.name + ' (' + state.user.role + ')';
    document.getElementById('logout').hidden = false;
    main.appendChild(el('section', { id: 'license' }, [el('h2', { text: 'Licence: ' + state.license.status }),
      el('p', { text: state.license.message || '' }), form('/api/license', 'code', load)]));
    [['Members', state.members], ['Devices', state.devices], ['Plans', state.plans], ['Receipts', state.receipts],
     ['History', state.history], ['Users', state.users], ['Deliveries', state.syncDeliveries]].forEach(function (t) { main.appendChild(table(t[0], t[1])); });
    main.appendChild(block('Online', state.online));
    main.appendChild(block('Mobile', state.mobile));
    Object.keys(ROUTES).forEach(function (group) {
      var section = el('section', {}, [el('h2', { text: group })]);
      Object.keys(ROUTES[group]).forEach(function (path) { section.appendChild(form(path, ROUTES[group][path], load)); });
      main.appendChild(section);
    });
  }

  function signedOut(info, recovery) {
    main.textContent = '';
    document.getElementById('who').textContent = '';
    document.getElementById('logout').hidden = true;
    if (info.needsSetup) { main.appendChild(el('h2', { text: 'Create the first administrator' })); main.appendChild(form('/api/setup', 'password confirmation', load)); return; }
    main.appendChild(el('h2', { text: 'Sign in' }));
    main.appendChild(form('/api/login', 'name password remember?', load));
    if (!recovery.enabled) return;
    var challenge = {}, keep = function (r) { Object.keys(r).forEach(function (k) { challenge[k] = r[k]; }); fill(); };
    var fill = function () { Array.prototype.forEach.call(main.querySelectorAll('input[name=challengeId],input[name=resetToken]'), function (i) { i.value = challenge[i.name] || i.value; }); };
    main.appendChild(el('h2', { text: 'Forgot password' }));
    main.appendChild(form('/api/recovery/send', 'purpose name email', keep));
    main.appendChild(form('/api/recovery/verify-reset', 'purpose name email challengeId code', keep));
    main.appendChild(form('/api/recovery/reset', 'purpose name email resetToken password confirmation'));
    main.appendChild(el('h2', { text: 'Start fresh with a new administrator' }));
    main.appendChild(form('/api/start-fresh/send', 'email', keep));
    main.appendChild(form('/api/start-fresh', 'email challengeId code password confirmation confirmed?'));
    Array.prototype.forEach.call(main.querySelectorAll('input[name=purpose]'), function (i) { i.value = 'reset'; });
  }

  function load() {
    return post('/api/state').then(signedIn, function () {
      return Promise.all([getJson('/api/info'), post('/api/recovery/status').catch(function () { return {}; })])
        .then(function (r) { signedOut(r[0], r[1]); });
    });
  }

  document.getElementById('logout').addEventListener('click', function () { post('/api/logout').then(load, function (e) { show(e.message, true); }); });
  (key ? Promise.resolve() : getJson('/api/dashboard-key', { 'X-Gym-Reconnect': '1' }).then(function (r) { key = r.key || ''; }))
    .then(function () { if (location.hash) history.replaceState(null, '', '/'); return load(); })
    .catch(function (e) { show(e.message, true); });
})();
