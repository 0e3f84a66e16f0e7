// The AI chat panel's browser side (VulcanJS.AiChatUtilsInvoke*, AiChatControl): the
// contenteditable input box, auto-scroll that follows a streaming reply until the user scrolls
// up, and the history sidebar's load-more sentinel.
const follow = {};
const hooked = new Set();
let sentinelObserver = null;
let sizeObserver = null;

const el = id => document.getElementById(id);

// Enter sends (Shift+Enter is a new line) and arrows/Enter/Tab/Escape drive an open slash or
// mention menu, so the browser's own handling of those keys is stopped; Blazor gets the event.
function hookInput(input) {
    if (hooked.has(input)) return;
    hooked.add(input);
    input.addEventListener('keydown', e => {
        const menuOpen = input.dataset.slashMenuOpen === 'true' || input.dataset.mentionMenuOpen === 'true';
        const touch = matchMedia('(pointer: coarse)').matches;
        if ((menuOpen && ['ArrowUp', 'ArrowDown', 'Enter', 'Tab', 'Escape'].includes(e.key))
            || (e.key === 'Enter' && !e.shiftKey && !touch)) {
            e.preventDefault();
        }
    });
    // The input block's height is published for the layout's CSS (welcome spacer, padding).
    const block = el('ai-input-block');
    if (block && !sizeObserver) {
        sizeObserver = new ResizeObserver(() => {
            const h = block.offsetHeight + 'px';
            document.documentElement.style.setProperty('--input-bar-height', h);
            document.documentElement.style.setProperty('--input-block-height', `calc(${h} + 2rem)`);
        });
        sizeObserver.observe(block);
    }
}

export const AiChatUtils = {
    setContentEditableText(id, text) {
        const input = el(id);
        if (!input) return;
        hookInput(input);
        input.innerText = text || '';
    },
    getContentEditableText(id) {
        const input = el(id);
        return input ? input.innerText.replace(/\n$/, '') : '';
    },
    autoResizeContentEditable(id) {
        const input = el(id);
        if (!input) return;
        hookInput(input);
        input.style.height = 'auto';
        input.style.height = input.scrollHeight + 'px';
    },
    focusContentEditable(id) {
        const input = el(id);
        if (!input) return;
        hookInput(input);
        input.focus();
        const range = document.createRange();
        range.selectNodeContents(input);
        range.collapse(false);
        const sel = getSelection();
        sel.removeAllRanges();
        sel.addRange(range);
    },
    resetAutoScroll(containerId) {
        follow[containerId] = true;
    },
    enableAutoScroll(containerId) {
        const c = el(containerId);
        if (!c || c.dataset.autoScrollHooked) return;
        c.dataset.autoScrollHooked = 'true';
        c.addEventListener('scroll', () => {
            follow[containerId] = c.scrollHeight - c.scrollTop - c.clientHeight < 50;
        }, { passive: true });
    },
    scrollToBottom(containerId) {
        const c = el(containerId);
        if (c && follow[containerId] !== false) c.scrollTop = c.scrollHeight;
    },
    scrollIntoView(id) {
        el(id)?.scrollIntoView({ block: 'nearest' });
    },
    observeSentinel(rootId, sentinelId, dotNetRef) {
        sentinelObserver?.disconnect();
        const sentinel = el(sentinelId);
        if (!sentinel) return;
        sentinelObserver = new IntersectionObserver(entries => {
            if (entries.some(e => e.isIntersecting)) {
                sentinelObserver.disconnect();
                dotNetRef.invokeMethodAsync('LoadMoreConversationsAsync');
            }
        }, { root: el(rootId) });
        sentinelObserver.observe(sentinel);
    },
};
