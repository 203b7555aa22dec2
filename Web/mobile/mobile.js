// Member phone portal: reads the link's fragment (token, member, name, lang), asks /account for the
// member's record with the token and shows it, or the server's error text.
(function () {
  var link = new URLSearchParams(location.hash.slice(1));
  var $ = function (id) { return document.getElementById(id); };
  document.documentElement.lang = link.get('lang') || 'en';
  if (link.get('name')) $('name').textContent = link.get('name');
  function fail(text) { $('error').textContent = text; }
  if (!link.get('token')) return fail('Open the account link from your gym.');
  fetch('/account', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ token: link.get('token') }) })
    .then(function (r) { return r.json().then(function (body) { if (!r.ok) throw new Error(body.error || 'Unable to load account.'); return body; }); })
    .then(function (a) {
      if (a.gym) { $('gym').textContent = a.gym.name; if (a.gym.logo) { $('logo').src = a.gym.logo; $('logo').hidden = false; } }
      $('name').textContent = a.member.name + ' (' + a.member.id + ')';
      $('status').textContent = a.member.status;
      $('plan').textContent = a.member.plan;
      $('term').textContent = a.member.kind === 'points' ? 'Remaining visits: ' + a.member.remaining + ' of ' + a.member.purchased : 'Ends: ' + a.member.end;
      a.visits.forEach(function (v) {
        var li = document.createElement('li');
        li.textContent = new Date(v.time).toLocaleString() + ' · ' + v.kind + (a.member.kind === 'points' ? ' · ' + v.remaining + ' left' : '');
        $('visits').appendChild(li);
      });
      $('account').hidden = false;
    })
    .catch(function (e) { fail(e.message); });
})();
