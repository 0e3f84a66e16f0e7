// Stand-in for the sales and marketing tracker the web build reports sign-ups to (VulcanJS.SalesApi*).
// The real service is not available here; this keeps, in the browser's local storage only, the
// marketing campaign the visitor arrived with (the utm_* parameters of the first page) and ties it to
// the account that signs in, and notes sign-ups. Nothing leaves the browser.
const storageKey = 'salesApi';

function load() {
    try { return JSON.parse(localStorage.getItem(storageKey) || '{}'); } catch { return {}; }
}

function save(state) {
    try { localStorage.setItem(storageKey, JSON.stringify(state)); } catch { }
}

// The campaign is taken from the address the app was opened with, once.
(function rememberCampaign() {
    const params = new URLSearchParams(window.location.search);
    const campaign = {};
    for (const [key, value] of params) if (key.startsWith('utm_')) campaign[key] = value;
    if (Object.keys(campaign).length === 0) return;
    const state = load();
    if (!state.campaign) {
        state.campaign = { ...campaign, landedAt: new Date().toISOString() };
        save(state);
    }
})();

export const salesApiWrapper = {
    didSignUp() {
        const state = load();
        state.signUps = (state.signUps || []).concat([{ at: new Date().toISOString(), campaign: state.campaign?.utm_campaign ?? null }]);
        save(state);
    },
    setMarketingCampaignForUser(emailAddress) {
        const state = load();
        state.users = state.users || {};
        state.users[emailAddress] = state.campaign ?? null;
        save(state);
    },
};
