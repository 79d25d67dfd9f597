/*
 * Editor script of the ODP audience criterion. The audience list spans every instance with
 * "publicKey::audienceId" values: this shows only the chosen instance's audiences, with the bare
 * audience id as the value that is saved, re-selects a saved audience (the select's data-value)
 * when the editor opens, and turns the hidden AudienceLinkBase select (text: public key, value:
 * link base) into a link to the chosen audience in the platform app.
 */
(function () {
    'use strict';

    function field(name) {
        return document.querySelector('select[name="' + name + '"]');
    }

    var instance = field('Instance');
    var audience = field('AudienceId');
    var linkBase = field('AudienceLinkBase');
    if (!instance || !audience) {
        return;
    }

    var separator = '::';
    var allAudiences = Array.prototype.map.call(audience.options, function (o) {
        return { value: o.value, text: o.text };
    });
    var savedId = audience.getAttribute('data-value') || '';
    var link = document.createElement('a');
    link.target = '_blank';
    link.textContent = 'View audience in ODP';
    if (linkBase) {
        linkBase.hidden = true;
        linkBase.parentNode.insertBefore(link, linkBase.nextSibling);
    }

    function updateLink() {
        var base = linkBase && Array.prototype.find.call(linkBase.options, function (o) {
            return o.text === instance.value;
        });
        link.hidden = !base || !audience.value;
        if (base) {
            linkBase.value = base.value;
            link.href = base.value + encodeURIComponent(audience.value);
        }
    }

    function showAudiences() {
        var prefix = instance.value + separator;
        audience.innerHTML = '';
        allAudiences.forEach(function (a) {
            if (a.value.indexOf(prefix) === 0) {
                var id = a.value.substring(prefix.length);
                audience.add(new Option(a.text, id, false, id === savedId));
            }
        });
        updateLink();
    }

    instance.addEventListener('change', function () {
        savedId = '';
        showAudiences();
    });
    audience.addEventListener('change', updateLink);
    showAudiences();
})();
