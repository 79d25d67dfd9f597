/*
 * Job 6: the criterion's editor script on a page rendered as the editor renders the model's
 * selects, with the audience list spanning both instances.
 */
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const script = fs.readFileSync(path.join(__dirname, '../../src/ClientResources/dist/OdpAudienceCriterionEditor.js'), 'utf8');

function select(name, saved, options) {
    return `<select name="${name}" data-value="${saved}">` +
        options.map(([value, text]) => `<option value="${value}"${value === saved ? ' selected' : ''}>${text}</option>`).join('') +
        '</select>';
}

function editor(instance, audienceId) {
    const dom = new JSDOM('<form>' +
        select('Instance', instance, [['us-public', 'America'], ['eu-public', 'Europe']]) +
        select('AudienceId', audienceId, [['us-public::vip', 'VIP'], ['eu-public::newsletter', 'News'], ['eu-public::buyers', 'Buyers']]) +
        select('AudienceLinkBase', '', [['https://app/us/', 'us-public'], ['https://app/eu/', 'eu-public']]) +
        '</form>', { runScripts: 'outside-only' });
    dom.window.eval(script);
    const document = dom.window.document;
    const field = name => document.querySelector(`select[name="${name}"]`);
    return {
        instance: field('Instance'),
        audience: field('AudienceId'),
        values: () => Array.from(field('AudienceId').options, o => o.value),
        link: document.querySelector('a'),
        linkBase: field('AudienceLinkBase'),
        form: () => new dom.window.FormData(document.querySelector('form')),
        change: element => element.dispatchEvent(new dom.window.Event('change'))
    };
}

test('lists the chosen instance audiences by bare id and links the chosen one', () => {
    const e = editor('eu-public', 'buyers');
    assert.deepStrictEqual(e.values(), ['newsletter', 'buyers']);
    assert.strictEqual(e.audience.value, 'buyers');
    assert.strictEqual(e.linkBase.hidden, true);
    assert.strictEqual(e.link.href, 'https://app/eu/buyers');
    assert.strictEqual(e.form().get('AudienceId'), 'buyers');

    e.audience.value = 'newsletter';
    e.change(e.audience);
    assert.strictEqual(e.link.href, 'https://app/eu/newsletter');

    e.instance.value = 'us-public';
    e.change(e.instance);
    assert.deepStrictEqual(e.values(), ['vip']);
    assert.strictEqual(e.link.href, 'https://app/us/vip');
    assert.strictEqual(e.form().get('AudienceLinkBase'), 'https://app/us/');
});
