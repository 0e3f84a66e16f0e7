// The AI chat panel's browser side (VulcanJS.AiChatUtilsInvoke*, AiChatControl): the
// contenteditable input box, auto-scroll that follows a streaming reply until the user scrolls
// up, and the history sidebar's load-more sentinel. Also the AI script editor's (AiScriptEditDialog):
// its visual text blocks and its code editor (highlighting, line numbers, error marks, vim keys).
const follow = {};
const hooked = new Set();
let sentinelObserver = null;
let sizeObserver = null;

const el = id => document.getElementById(id);

// Enter sends (Shift+Enter is a new line) and arrows/Enter/Tab/Escape drive an open slash or
// mention menu, so the browser's own handling of those keys is stopped; Blazor gets the event.
// Listened for on the document from the module's first use, so the box's first key is covered too.
document.addEventListener('keydown', e => {
    const input = e.target.closest?.('#ai-chat-input');
    if (!input) return;
    const menuOpen = input.dataset.slashMenuOpen === 'true' || input.dataset.mentionMenuOpen === 'true';
    const touch = matchMedia('(pointer: coarse)').matches;
    if ((menuOpen && ['ArrowUp', 'ArrowDown', 'Enter', 'Tab', 'Escape'].includes(e.key))
        || (e.key === 'Enter' && !e.shiftKey && !touch)) {
        e.preventDefault();
    }
});

function hookInput(input) {
    if (hooked.has(input)) return;
    hooked.add(input);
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

// ---- AI script editor ----

// Offset of the caret (or of the selection's anchor/focus) in root's text; null when the
// selection is elsewhere.
function textOffset(root, node, offset) {
    if (!node || !root.contains(node)) return null;
    const r = document.createRange();
    r.selectNodeContents(root);
    r.setEnd(node, offset);
    return r.toString().length;
}

function caretOffset(root) {
    const sel = getSelection();
    return sel.rangeCount ? textOffset(root, sel.focusNode, sel.focusOffset) : null;
}

function pointAt(root, offset) {
    const walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
    let node, last = null;
    while ((node = walker.nextNode())) {
        if (offset <= node.data.length) return [node, offset];
        offset -= node.data.length;
        last = node;
    }
    return last ? [last, last.data.length] : [root, root.childNodes.length];
}

function selectText(root, start, end = start) {
    const r = document.createRange();
    r.setStart(...pointAt(root, start));
    r.setEnd(...pointAt(root, end));
    const sel = getSelection();
    sel.removeAllRanges();
    sel.addRange(r);
}

// Visual editor: one contenteditable per text block; typing goes back through OnBlockTextChanged.
// Built-in variables and parameters ({name}) are coloured with CSS custom highlights, which leave
// the text itself plain.
const blocks = { dotNetRef: null, variableIds: [], order: [], lastId: null, lastOffset: null };
const hookedBlocks = new WeakSet();
const navHooked = new WeakSet();

const blockText = input => input.innerText.replace(/\n$/, '');

function markVariables() {
    if (!window.CSS?.highlights) return;
    if (!document.getElementById('ai-script-highlight-style')) {
        const style = document.createElement('style');
        style.id = 'ai-script-highlight-style';
        style.textContent = '::highlight(ai-script-variable){color:rgb(var(--vapp-accent-primary))}'
            + '::highlight(ai-script-parameter){color:rgb(var(--vapp-accent-secondary))}';
        document.head.appendChild(style);
    }
    const builtIn = new Highlight(), parameter = new Highlight();
    document.querySelectorAll('[data-block-id]').forEach(input => {
        const walker = document.createTreeWalker(input, NodeFilter.SHOW_TEXT);
        let node;
        while ((node = walker.nextNode())) {
            for (const m of node.data.matchAll(/\{(\w+)\}/g)) {
                const r = new Range();
                r.setStart(node, m.index);
                r.setEnd(node, m.index + m[0].length);
                (blocks.variableIds.includes(m[1]) ? builtIn : parameter).add(r);
            }
        }
    });
    CSS.highlights.set('ai-script-variable', builtIn);
    CSS.highlights.set('ai-script-parameter', parameter);
}

function hookBlock(input) {
    if (hookedBlocks.has(input)) return;
    hookedBlocks.add(input);
    input.addEventListener('input', () => {
        markVariables();
        blocks.dotNetRef?.invokeMethodAsync('OnBlockTextChanged', input.dataset.blockId, blockText(input));
    });
    // Where the caret was is kept, so a variable picked from a menu lands there.
    input.addEventListener('focusout', () => {
        blocks.lastId = input.dataset.blockId;
        blocks.lastOffset = caretOffset(input);
    });
}

// Code editor: a contenteditable whose text is kept plain and redrawn as coloured tokens on each
// change, the caret put back by its offset.
const code = { editors: {}, selectionHooked: false };
const KEYWORDS = new Set(['name', 'websearch', 'reasoning', 'param', 'text', 'if', 'else', 'label',
    'options', 'required', 'default', 'placeholder', 'true', 'false']);
const escapeHtml = t => t.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');

// The same tokens AiScriptCodeParser reads: // comments, strings, == != && ||, { } [ ] , and words.
function tokenize(text) {
    const tokens = [];
    const re = /(\s+)|(\/\/[^\n]*)|("(?:\\[\s\S]|[^"\\])*"?)|(==|!=|&&|\|\|)|([{}[\],])|([^\s{}[\],"=!&|]+)|([\s\S])/g;
    let m, previousWord = null;
    while ((m = re.exec(text))) {
        let cls = null;
        if (m[2]) cls = 'comment';
        else if (m[3]) cls = 'string';
        else if (m[4]) cls = 'operator';
        else if (m[5]) cls = 'punctuation';
        else if (m[6]) {
            cls = m[6] === 'choice' || (m[6] === 'text' && previousWord === 'param') ? 'type'
                : KEYWORDS.has(m[6]) ? 'keyword' : 'identifier';
            previousWord = m[6];
        } else if (m[7]) cls = 'operator';
        tokens.push({ text: m[0], start: m.index, cls });
    }
    return tokens;
}

// Each error marks the token at its line and column, else the next one on that line, else the
// line's last.
function tokenErrors(text, tokens, errors) {
    const marks = new Map();
    const lineStarts = [0];
    for (let i = 0; i < text.length; i++) if (text[i] === '\n') lineStarts.push(i + 1);
    for (const e of errors || []) {
        const lineStart = lineStarts[Math.min(e.line, lineStarts.length) - 1] ?? 0;
        const lineEnd = text.indexOf('\n', lineStart) < 0 ? text.length : text.indexOf('\n', lineStart);
        const at = Math.min(lineStart + Math.max(0, e.column - 1), lineEnd);
        const onLine = tokens.filter(t => t.cls && t.start >= lineStart && t.start < lineEnd);
        const token = onLine.find(t => t.start + t.text.length > at) || onLine[onLine.length - 1]
            || tokens.filter(t => t.cls).pop();
        if (token) marks.set(token, (marks.has(token) ? marks.get(token) + '\n' : '') + e.message);
    }
    return marks;
}

function renderCode(element, text, errors) {
    const tokens = tokenize(text);
    const marks = tokenErrors(text, tokens, errors);
    element.innerHTML = tokens.map(t => {
        if (!t.cls) return escapeHtml(t.text);
        const error = marks.get(t);
        return `<span class="script-code-token-${t.cls}${error ? ' script-code-token-error' : ''}"`
            + `${error ? ` data-error="${escapeHtml(error)}"` : ''}>${escapeHtml(t.text)}</span>`;
    }).join('') + (text.endsWith('\n') ? '<br>' : '');
}

function showLineNumbers(editor) {
    const lines = el(editor.linesId);
    if (!lines) return;
    const count = editor.text.split('\n').length;
    const numbers = Array.from({ length: count }, (_, i) => i + 1).join('\n');
    if (lines.firstChild?.nodeType === Node.TEXT_NODE) lines.firstChild.data = numbers;
    else lines.textContent = numbers;
}

// Redraws the text, keeping the caret (or a selection start..end) where it was.
function setCode(editor, text, start, end = start) {
    const element = el(editor.id);
    editor.text = text;
    clearTimeout(editor.errorTimer);
    renderCode(element, text, null);
    showLineNumbers(editor);
    if (start != null && document.activeElement === element) selectText(element, start, end);
    placeVimCaret(editor);
}

function codeChanged(editor) {
    clearTimeout(editor.notifyTimer);
    editor.notifyTimer = setTimeout(() => editor.dotNetRef?.invokeMethodAsync('OnCodeEditorTextChanged', editor.text), 150);
}

function selectionOffsets(element) {
    const sel = getSelection();
    if (!sel.rangeCount) return null;
    const a = textOffset(element, sel.anchorNode, sel.anchorOffset);
    const f = textOffset(element, sel.focusNode, sel.focusOffset);
    return a == null || f == null ? null : [Math.min(a, f), Math.max(a, f)];
}

function insertCode(editor, insert) {
    const [start, end] = selectionOffsets(el(editor.id)) || [editor.text.length, editor.text.length];
    setCode(editor, editor.text.slice(0, start) + insert + editor.text.slice(end), start + insert.length);
    codeChanged(editor);
}

function hookCodeEditor(editor, element) {
    if (element.dataset.scriptEditorHooked) return;
    element.dataset.scriptEditorHooked = 'true';
    element.addEventListener('input', e => {
        if (e.isComposing) return;
        const offset = caretOffset(element);
        setCode(editor, element.textContent, offset);
        codeChanged(editor);
    });
    element.addEventListener('paste', e => {
        e.preventDefault();
        insertCode(editor, e.clipboardData.getData('text/plain').replace(/\r\n?/g, '\n'));
    });
    element.addEventListener('keydown', e => {
        if (editor.vim && editor.mode !== 'insert') {
            vimKey(editor, e);
            return;
        }
        if (editor.vim && e.key === 'Escape') {
            e.preventDefault();
            e.stopPropagation();
            const offset = caretOffset(element) ?? 0;
            const lineStart = editor.text.lastIndexOf('\n', offset - 1) + 1;
            setVimMode(editor, 'normal', Math.max(lineStart, offset - 1));
        } else if (e.key === 'Enter') {
            e.preventDefault();
            const offset = caretOffset(element) ?? editor.text.length;
            const line = editor.text.slice(editor.text.lastIndexOf('\n', offset - 1) + 1, offset);
            insertCode(editor, '\n' + line.match(/^[ \t]*/)[0]);
        } else if (e.key === 'Tab' && !e.shiftKey) {
            e.preventDefault();
            insertCode(editor, '  ');
        }
    });
    element.closest('#script-editor-container')?.addEventListener('scroll', () => placeVimCaret(editor), { passive: true });
    if (!code.selectionHooked) {
        code.selectionHooked = true;
        document.addEventListener('selectionchange', () => Object.values(code.editors).forEach(placeVimCaret));
    }
}

// Vim keys: normal mode moves (h j k l w b 0 $ gg G), edits (x dd D), enters insert (i a I A o O)
// and visual modes (v V, then d x y); Escape goes back to normal. The mode is reported to the dialog.
function setVimMode(editor, mode, offset) {
    editor.mode = mode;
    editor.pending = '';
    const element = el(editor.id);
    element.classList.toggle('vim-normal', editor.vim && mode !== 'insert');
    if (mode.startsWith('visual')) editor.anchor = offset;
    if (offset != null) {
        element.focus();
        selectText(element, offset);
        showVisual(editor, offset);
    }
    placeVimCaret(editor);
    editor.dotNetRef?.invokeMethodAsync('OnCodeEditorVimModeChanged', mode);
}

function placeVimCaret(editor) {
    const element = el(editor.id);
    let caret = editor.caretElement;
    const show = element && editor.vim && editor.mode !== 'insert' && document.activeElement === element;
    if (!show) {
        caret?.remove();
        editor.caretElement = null;
        return;
    }
    const sel = getSelection();
    if (!sel.rangeCount) return;
    const r = document.createRange();
    r.setStart(sel.focusNode, sel.focusOffset);
    const rect = r.getClientRects()[0] || element.getBoundingClientRect();
    if (!caret) {
        caret = editor.caretElement = document.createElement('div');
        caret.className = 'script-code-editor-caret-block';
        caret.style.position = 'fixed';
        document.body.appendChild(caret);
    }
    const charWidth = parseFloat(getComputedStyle(element).fontSize) * 0.6;
    const lineHeight = parseFloat(getComputedStyle(element).lineHeight) || rect.height;
    caret.style.left = rect.left + 'px';
    caret.style.top = rect.top + 'px';
    caret.style.width = charWidth + 'px';
    caret.style.height = (rect.height || lineHeight) + 'px';
}

function showVisual(editor, offset) {
    const element = el(editor.id);
    if (editor.mode === 'visual') {
        const [a, b] = [Math.min(editor.anchor, offset), Math.max(editor.anchor, offset) + 1];
        selectText(element, a, Math.min(b, editor.text.length));
    } else if (editor.mode === 'visual-line') {
        const [a, b] = visualLineRange(editor, offset);
        selectText(element, a, b);
    }
    editor.focusOffset = offset;
}

function visualLineRange(editor, offset) {
    const t = editor.text;
    const lo = Math.min(editor.anchor, offset), hi = Math.max(editor.anchor, offset);
    const end = t.indexOf('\n', hi);
    return [t.lastIndexOf('\n', lo - 1) + 1, end < 0 ? t.length : end + 1];
}

function vimMotion(t, pos, key) {
    const lineStart = t.lastIndexOf('\n', pos - 1) + 1;
    const lineEndAt = i => (t.indexOf('\n', i) < 0 ? t.length : t.indexOf('\n', i));
    const lineEnd = lineEndAt(pos);
    const column = pos - lineStart;
    switch (key) {
        case 'h': case 'ArrowLeft': return Math.max(lineStart, pos - 1);
        case 'l': case 'ArrowRight': return Math.min(Math.max(lineStart, lineEnd - 1), pos + 1);
        case 'j': case 'ArrowDown': {
            if (lineEnd >= t.length) return pos;
            const next = lineEnd + 1;
            return Math.min(next + column, lineEndAt(next));
        }
        case 'k': case 'ArrowUp': {
            if (lineStart === 0) return pos;
            const previous = t.lastIndexOf('\n', lineStart - 2) + 1;
            return Math.min(previous + column, lineStart - 1);
        }
        case '0': case 'Home': return lineStart;
        case '$': case 'End': return Math.max(lineStart, lineEnd - 1);
        case 'w': {
            const m = /\w+|[^\w\s]+/g;
            m.lastIndex = pos;
            let found;
            while ((found = m.exec(t)) && found.index <= pos) { /* skip the word under the caret */ }
            return found ? found.index : t.length;
        }
        case 'b': {
            const before = t.slice(0, pos);
            const m = before.match(/(\w+|[^\w\s]+)\s*$/);
            return m ? pos - m[0].length : 0;
        }
        case 'G': return t.lastIndexOf('\n') + 1;
        case 'gg': return 0;
    }
    return null;
}

function vimKey(editor, e) {
    if (e.ctrlKey || e.metaKey || e.altKey || e.key.length > 1 && !/^(Escape|Arrow|Home|End)/.test(e.key)) return;
    e.preventDefault();
    e.stopPropagation();
    const element = el(editor.id);
    const t = editor.text;
    const visual = editor.mode.startsWith('visual');
    const pos = visual ? editor.focusOffset ?? 0 : caretOffset(element) ?? 0;
    const key = editor.pending + e.key;
    const lineStart = t.lastIndexOf('\n', pos - 1) + 1;
    const lineEnd = t.indexOf('\n', pos) < 0 ? t.length : t.indexOf('\n', pos);
    const edit = (text, offset, mode = 'normal') => {
        setCode(editor, text, offset);
        codeChanged(editor);
        setVimMode(editor, mode, offset);
    };
    editor.pending = '';
    element.classList.add('vim-moving');
    clearTimeout(editor.movingTimer);
    editor.movingTimer = setTimeout(() => element.classList.remove('vim-moving'), 500);

    const moved = vimMotion(t, pos, key);
    if (moved != null) {
        if (visual) showVisual(editor, moved);
        else selectText(element, moved);
        placeVimCaret(editor);
        return;
    }
    if (key === 'Escape') return setVimMode(editor, 'normal', pos);
    if (visual && 'dxy'.includes(key)) {
        const [a, b] = editor.mode === 'visual-line' ? visualLineRange(editor, pos)
            : [Math.min(editor.anchor, pos), Math.min(t.length, Math.max(editor.anchor, pos) + 1)];
        navigator.clipboard?.writeText(t.slice(a, b)).catch(() => {});
        return key === 'y' ? setVimMode(editor, 'normal', a) : edit(t.slice(0, a) + t.slice(b), Math.min(a, t.length - (b - a)));
    }
    switch (key) {
        case 'g': case 'd': editor.pending = key; return;
        case 'i': return setVimMode(editor, 'insert', pos);
        case 'a': return setVimMode(editor, 'insert', Math.min(lineEnd, pos + 1));
        case 'I': return setVimMode(editor, 'insert', lineStart + t.slice(lineStart, lineEnd).match(/^\s*/)[0].length);
        case 'A': return setVimMode(editor, 'insert', lineEnd);
        case 'o': return edit(t.slice(0, lineEnd) + '\n' + t.slice(lineEnd), lineEnd + 1, 'insert');
        case 'O': return edit(t.slice(0, lineStart) + '\n' + t.slice(lineStart), lineStart, 'insert');
        case 'x': return pos < lineEnd ? edit(t.slice(0, pos) + t.slice(pos + 1), Math.min(pos, Math.max(lineStart, lineEnd - 2))) : undefined;
        case 'D': return edit(t.slice(0, pos) + t.slice(lineEnd), Math.max(lineStart, pos - 1));
        case 'dd': {
            const end = lineEnd < t.length ? lineEnd + 1 : lineEnd;
            const start = lineEnd < t.length || lineStart === 0 ? lineStart : lineStart - 1;
            const rest = t.slice(0, start) + t.slice(end);
            return edit(rest, Math.min(start, rest.length));
        }
        case 'v': return setVimMode(editor, 'visual', pos);
        case 'V': return setVimMode(editor, 'visual-line', pos);
    }
}

const scriptEditorMembers = {
    initScriptEditorBlocks(blockIds, blockTexts, variableIds, dotNetRef) {
        blocks.dotNetRef = dotNetRef;
        blocks.variableIds = variableIds || [];
        (blockIds || []).forEach((id, i) => {
            const input = el(`block-${id}`);
            if (!input) return;
            hookBlock(input);
            if (blockText(input) !== (blockTexts[i] || '')) input.innerText = blockTexts[i] || '';
        });
        markVariables();
    },
    // Receives the block ids as separate arguments (the C# string[] is the params array).
    // ArrowUp on a block's first line goes to the end of the block above, ArrowDown on its last
    // line to the start of the block below.
    setupBlockNavigation(...blockIds) {
        blocks.order = blockIds;
        for (const id of blockIds) {
            const input = el(`block-${id}`);
            if (!input || navHooked.has(input)) continue;
            navHooked.add(input);
            input.addEventListener('keydown', e => {
                if ((e.key !== 'ArrowUp' && e.key !== 'ArrowDown') || e.shiftKey) return;
                const text = blockText(input);
                const offset = caretOffset(input) ?? 0;
                const up = e.key === 'ArrowUp';
                if (up ? text.lastIndexOf('\n', offset - 1) >= 0 : text.indexOf('\n', offset) >= 0) return;
                const index = blocks.order.indexOf(input.dataset.blockId) + (up ? -1 : 1);
                const target = el(`block-${blocks.order[index]}`);
                if (index < 0 || !target) return;
                e.preventDefault();
                target.focus();
                selectText(target, up ? blockText(target).length : 0);
            });
        }
    },
    getScriptEditorBlockText(blockId) {
        const input = el(`block-${blockId}`);
        return input ? blockText(input) : null;
    },
    // {variable} goes where the caret is or last was in one of the blocks, else at the end of the
    // last block.
    insertScriptVariableInBlocks(blockIds, variableId, isBuiltIn) {
        const token = `{${variableId}}`;
        const focused = (blockIds || []).find(id => el(`block-${id}`) === document.activeElement);
        const id = focused ?? (blockIds.includes(blocks.lastId) ? blocks.lastId : blockIds[blockIds.length - 1]);
        const input = id && el(`block-${id}`);
        if (!input) return;
        const text = blockText(input);
        let offset = (focused ? caretOffset(input) : id === blocks.lastId ? blocks.lastOffset : null) ?? text.length;
        offset = Math.min(offset, text.length);
        input.innerText = text.slice(0, offset) + token + text.slice(offset);
        input.focus();
        selectText(input, offset + token.length);
        blocks.lastId = id;
        blocks.lastOffset = offset + token.length;
        if (isBuiltIn && !blocks.variableIds.includes(variableId)) blocks.variableIds.push(variableId);
        markVariables();
        blocks.dotNetRef?.invokeMethodAsync('OnBlockTextChanged', id, blockText(input));
    },
    initScriptCodeEditor(editorId, linesId, text, dotNetRef) {
        const element = el(editorId);
        if (!element) return;
        const editor = code.editors[editorId] ??= { id: editorId, mode: 'insert', vim: false };
        Object.assign(editor, { linesId, dotNetRef });
        hookCodeEditor(editor, element);
        setCode(editor, text || '', null);
    },
    getScriptCodeEditorText(editorId) {
        return code.editors[editorId] && el(editorId) ? code.editors[editorId].text : null;
    },
    // The errors the dialog found in text are marked after delayMs, if the text is still the same
    // by then; an empty list clears the marks at once.
    setScriptCodeEditorErrors(editorId, errors, text, delayMs) {
        const editor = code.editors[editorId];
        const element = el(editorId);
        if (!editor || !element) return;
        clearTimeout(editor.errorTimer);
        const mark = () => {
            if (editor.text !== text) return;
            const focused = document.activeElement === element;
            const selection = focused ? selectionOffsets(element) : null;
            renderCode(element, text, errors);
            if (selection) selectText(element, ...selection);
        };
        if (errors?.length) editor.errorTimer = setTimeout(mark, delayMs || 0);
        else mark();
    },
    setScriptCodeEditorVimMode(editorId, enabled, mode) {
        const editor = code.editors[editorId];
        if (!editor || !el(editorId)) return;
        editor.vim = !!enabled;
        editor.mode = enabled ? mode || 'normal' : 'insert';
        editor.pending = '';
        el(editorId).classList.toggle('vim-normal', editor.vim && editor.mode !== 'insert');
        placeVimCaret(editor);
    },
    // Called before the word-wrap class changes, so the layout is redone after the next paint.
    refreshScriptCodeEditorLayout(editorId) {
        const editor = code.editors[editorId];
        if (!editor) return;
        requestAnimationFrame(() => requestAnimationFrame(() => {
            if (!el(editorId)) return;
            showLineNumbers(editor);
            placeVimCaret(editor);
        }));
    },
    renderScriptCodeExample(elementId, text) {
        const element = el(elementId);
        if (element) renderCode(element, text || '', null);
    },
};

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
    ...scriptEditorMembers,
};
