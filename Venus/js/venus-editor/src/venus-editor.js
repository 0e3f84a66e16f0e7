// The notes editor of Venus: Quill 2 instances, one per NotesEditor InstanceId. Reads and writes
// the notes markdown (markdown.js), and reports its state to the NotesEditor's [JSInvokable]
// methods. Build: see the README beside package.json.
import Quill from 'quill';
import katex from 'katex';
import { markdownToDelta, deltaToMarkdown } from './markdown.js';
import './venus-editor.css';

window.katex = katex;
const Delta = Quill.import('delta');
const Inline = Quill.import('blots/inline');
const Embed = Quill.import('blots/embed');
const BlockEmbed = Quill.import('blots/block/embed');
const Link = Quill.import('formats/link');
const Image = Quill.import('formats/image');

class HighlightFormat extends Inline {
  static blotName = 'highlight';
  static tagName = 'MARK';
}

class BrainLink extends Inline {
  static blotName = 'brainlink';
  static tagName = 'CITE';
  static className = 'ql-brain-link';
}

class SoftBreak extends Embed {
  static blotName = 'softbreak';
  static tagName = 'SPAN';
  static className = 'ql-softbreak';
  static value() {
    return true;
  }
}

class Divider extends BlockEmbed {
  static blotName = 'divider';
  static tagName = 'HR';
  static create(value) {
    const node = super.create();
    node.setAttribute('data-markdown', typeof value === 'string' ? value : '---');
    return node;
  }
  static value(node) {
    return node.getAttribute('data-markdown') || '---';
  }
}

// Notes link to thoughts and brains with the app's own schemes, and show images stored beside
// the note: only script addresses are refused.
const isScript = url => /^\s*javascript:/i.test(url || '');
Link.sanitize = url => (isScript(url) ? Link.SANITIZED_URL : url);
Image.sanitize = url => (isScript(url) ? '//:0' : url);
Quill.register({ 'formats/highlight': HighlightFormat, 'formats/brainlink': BrainLink, 'formats/softbreak': SoftBreak, 'formats/divider': Divider }, true);

const stylesheet = document.createElement('link');
stylesheet.rel = 'stylesheet';
stylesheet.href = new URL('./venus-editor.css', import.meta.url).href;
document.head.appendChild(stylesheet);

const instances = new Map();
const CONTENT_REPORT_DELAY_MS = 300;
const SPELLCHECK_DELAY_MS = 1200;
/** Commands that a key press also runs natively; a command arriving right after that key is its echo. */
const KEY_COMMANDS = {
  'Notes.Formatting.Bold': 'b', 'Notes.Formatting.Italic': 'i', 'Notes.Formatting.Underline': 'u',
  'Notes.Undo': 'z', 'Notes.Redo': 'z', 'Notes.SelectAll': 'a', 'Notes.Copy': 'c', 'Notes.Cut': 'x', 'Notes.Paste': 'v',
};
const TOGGLE_FORMATS = {
  'Notes.Formatting.Bold': ['bold', true], 'Notes.Formatting.Italic': ['italic', true], 'Notes.Formatting.Underline': ['underline', true],
  'Notes.Formatting.Strike': ['strike', true], 'Notes.Formatting.Code': ['code', true],
  'Notes.Formatting.Superscript': ['script', 'super'], 'Notes.Formatting.Subscript': ['script', 'sub'],
};
const PARAGRAPH_STYLES = {
  'Notes.ParagraphFormatting.Normal': 'paragraph', 'Notes.ParagraphFormatting.CodeBlock': 'code-block',
  'Notes.ParagraphFormatting.ListBullet': 'list-bullet', 'Notes.ParagraphFormatting.ListOrdered': 'list-ordered',
  'Notes.ParagraphFormatting.ListCheck': 'list-check',
};
for (let level = 1; level <= 6; level++) PARAGRAPH_STYLES['Notes.ParagraphFormatting.Heading' + level] = 'header' + level;
const STYLE_LABELS = {
  header1: 'Heading 1', header2: 'Heading 2', header3: 'Heading 3', header4: 'Heading 4', header5: 'Heading 5', header6: 'Heading 6',
  'list-bullet': 'Bulleted list', 'list-ordered': 'Numbered list', 'list-check': 'Checklist', 'code-block': 'Code block', paragraph: 'Normal text',
};
const DIALOG_STYLES = { normal: 'paragraph', listbullet: 'list-bullet', listordered: 'list-ordered', listcheck: 'list-check', codeblock: 'code-block' };
const TABLE_COMMANDS = {
  'Notes.Table.DeleteRow': 'deleteRow', 'Notes.Table.DeleteColumn': 'deleteColumn', 'Notes.Table.DuplicateRow': 'insertRowBelow',
  'Notes.Table.DuplicateColumn': 'insertColumnRight',
};

function getInstance(instanceId) {
  const instance = instances.get(instanceId);
  if (!instance) throw new Error('No editor instance found for instanceId: ' + instanceId);
  return instance;
}

/** The address a link element stands for: a web link's href, a thought link's [[name]]. */
function linkUrl(node) {
  return node.tagName === 'A' ? node.getAttribute('href') : '[[' + node.textContent + ']]';
}

async function writeClipboard(text, html) {
  try {
    if (html && window.ClipboardItem) {
      await navigator.clipboard.write([new ClipboardItem({
        'text/plain': new Blob([text], { type: 'text/plain' }),
        'text/html': new Blob([html], { type: 'text/html' }),
      })]);
    } else {
      await navigator.clipboard.writeText(text);
    }
  } catch {
    const area = document.createElement('textarea');
    area.value = text;
    document.body.appendChild(area);
    area.select();
    document.execCommand('copy');
    area.remove();
  }
}

class VenusEditor {
  constructor(instanceId, dotNetRef, markdown, readOnly, placeholder) {
    this.instanceId = instanceId;
    this.dotNetRef = dotNetRef;
    this.host = document.getElementById(instanceId);
    if (!this.host) throw new Error('No element for editor ' + instanceId);
    this.container = document.createElement('div');
    this.host.appendChild(this.container);
    this.quill = new Quill(this.container, {
      readOnly: !!readOnly,
      placeholder: placeholder || '',
      modules: { table: true, toolbar: false, keyboard: { bindings: this.keyBindings() } },
    });
    this.quill.root.setAttribute('spellcheck', 'false');
    this.lastKey = { key: '', time: 0 };
    this.lastMarkdown = markdown || '';
    this.lastState = '';
    this.lastLink = null;
    this.misspelled = new Set();
    this.textScale = 100;
    this.setContents(markdown || '');
    this.quill.on('text-change', (delta, old, source) => this.onTextChange(source));
    this.quill.on('selection-change', range => this.onSelectionChange(range));
    this.quill.root.addEventListener('keydown', e => {
      if (e.ctrlKey || e.metaKey) this.lastKey = { key: e.key.toLowerCase(), time: Date.now() };
    }, true);
    this.quill.root.addEventListener('paste', e => this.onPaste(e), true);
    this.quill.root.addEventListener('click', e => this.onClick(e));
    this.quill.root.addEventListener('focus', () => this.report('OnFocusChanged', true));
    this.quill.root.addEventListener('blur', () => this.report('OnFocusChanged', false));
    this.reportCounts();
    this.scheduleSpellcheck();
  }

  report(method, ...args) {
    return this.dotNetRef.invokeMethodAsync(method, ...args).catch(error => console.debug('venus-editor', method, error));
  }

  keyBindings() {
    const editor = this;
    const lineFormat = (prefix, apply) => ({
      key: ' ',
      collapsed: true,
      format: { 'code-block': false, table: false, list: false, header: false },
      prefix,
      handler(range, context) {
        const [line, offset] = this.quill.getLine(range.index);
        if (offset !== context.prefix.length) return true;
        this.quill.deleteText(range.index - offset, offset, Quill.sources.USER);
        apply(range.index - offset, context.prefix);
        return false;
      },
    });
    return {
      heading: lineFormat(/^#{1,6}$/, (index, prefix) => this.quill.formatLine(index, 1, 'header', prefix.length, Quill.sources.USER)),
      quote: lineFormat(/^>$/, index => this.quill.formatLine(index, 1, 'blockquote', true, Quill.sources.USER)),
      code: lineFormat(/^```$/, index => this.quill.formatLine(index, 1, 'code-block', 'plain', Quill.sources.USER)),
      rule: {
        key: 'Enter',
        collapsed: true,
        format: { 'code-block': false, table: false },
        prefix: /^(-{3,}|\*{3,}|_{3,})$/,
        handler(range, context) {
          const start = range.index - context.prefix.length;
          this.quill.deleteText(start, context.prefix.length, Quill.sources.USER);
          this.quill.insertEmbed(start, 'divider', context.prefix, Quill.sources.USER);
          this.quill.setSelection(start + 1, Quill.sources.SILENT);
          return false;
        },
      },
      math: {
        key: '$',
        shiftKey: null,
        collapsed: true,
        format: { 'code-block': false },
        prefix: /\$\$[^$]+\$$/,
        handler(range, context) {
          const source = /\$\$([^$]+)\$$/.exec(context.prefix)[1];
          const start = range.index - source.length - 3;
          this.quill.deleteText(start, source.length + 3, Quill.sources.USER);
          this.quill.insertEmbed(start, 'formula', source, Quill.sources.USER);
          this.quill.setSelection(start + 1, Quill.sources.SILENT);
          return false;
        },
      },
      thoughtLink: {
        key: ']',
        collapsed: true,
        format: { 'code-block': false, code: false },
        prefix: /\[\[[^\[\]]+\]$/,
        handler(range, context) {
          const name = /\[\[([^\[\]]+)\]$/.exec(context.prefix)[1];
          const start = range.index - name.length - 3;
          this.quill.deleteText(start, name.length + 3, Quill.sources.USER);
          this.quill.insertText(start, name, { brainlink: true }, Quill.sources.USER);
          this.quill.setSelection(start + name.length, Quill.sources.SILENT);
          this.quill.format('brainlink', false, Quill.sources.SILENT);
          return false;
        },
      },
      webLink: {
        key: ' ',
        collapsed: true,
        format: { 'code-block': false, code: false, link: false },
        prefix: /(?:^|\s)https?:\/\/\S+$/,
        handler(range, context) {
          const url = /https?:\/\/\S+$/.exec(context.prefix)[0];
          this.quill.formatText(range.index - url.length, url.length, 'link', url, Quill.sources.USER);
          return true;
        },
      },
      navigateUp: {
        key: 'ArrowUp',
        shiftKey: false,
        handler(range) {
          const [line] = this.quill.getLine(range.index);
          if (line !== this.quill.getLine(0)[0]) return true;
          const bounds = this.quill.getBounds(range.index);
          editor.report('OnNavigateUpRequested', bounds ? bounds.left : null);
          return false;
        },
      },
      navigateLeft: {
        key: 'ArrowLeft',
        shiftKey: false,
        collapsed: true,
        offset: 0,
        handler(range) {
          if (range.index !== 0) return true;
          editor.report('OnNavigateLeftRequested');
          return false;
        },
      },
    };
  }

  setContents(markdown) {
    this.quill.setContents(markdownToDelta(markdown), Quill.sources.SILENT);
    this.quill.history.clear();
  }

  getMarkdown() {
    return deltaToMarkdown(this.quill.getContents());
  }

  getSelectedMarkdown() {
    const range = this.quill.getSelection() || this.savedRange;
    if (!range || range.length === 0) return '';
    return deltaToMarkdown(this.quill.getContents(range.index, range.length));
  }

  onTextChange(source) {
    clearTimeout(this.contentTimer);
    this.contentTimer = setTimeout(() => {
      const markdown = this.getMarkdown();
      if (markdown !== this.lastMarkdown) {
        this.lastMarkdown = markdown;
        this.report('OnContentChanged', markdown);
      }
      this.reportCounts();
    }, CONTENT_REPORT_DELAY_MS);
    this.scheduleSpellcheck();
    this.reportState(this.quill.getSelection());
  }

  reportCounts() {
    const text = this.quill.getText().replace(/\n$/, '');
    const words = text.split(/\s+/).filter(Boolean).length;
    this.report('OnTextCountsChanged', words, text.length);
  }

  onSelectionChange(range) {
    if (range) this.savedRange = range;
    this.reportState(range);
    if (range) this.reportLink(range);
  }

  reportState(range) {
    if (!range) return;
    const formats = this.quill.getFormat(range);
    let style = 'paragraph';
    if (formats.header) style = 'header' + formats.header;
    else if (formats.list) style = formats.list === 'bullet' ? 'list-bullet' : formats.list === 'ordered' ? 'list-ordered' : 'list-check';
    else if (formats['code-block']) style = 'code-block';
    const align = formats.align || 'left';
    const alignIcon = { left: 'fa-align-left', center: 'fa-align-center', right: 'fa-align-right', justify: 'fa-align-justify' }[align];
    const states = {
      'Notes.Formatting.Bold': !!formats.bold, 'Notes.Formatting.Italic': !!formats.italic, 'Notes.Formatting.Underline': !!formats.underline,
      'Notes.Formatting.Strike': !!formats.strike, 'Notes.Formatting.Code': !!formats.code,
      'Notes.Formatting.Superscript': formats.script === 'super', 'Notes.Formatting.Subscript': formats.script === 'sub',
      'Notes.Table': !!formats.table, 'Notes.RemoveLink': !!formats.link, 'Notes.OpenLink': !!formats.link,
    };
    const state = JSON.stringify([style, formats.color, formats.background, alignIcon, states]);
    if (state === this.lastState) return;
    this.lastState = state;
    this.report('OnFormatChanged', style, STYLE_LABELS[style], formats.color || '', formats.background || '', alignIcon);
    for (const [id, isChecked] of Object.entries(states)) this.report('OnCommandStateChanged', id, isChecked);
    if (formats.table) this.report('OnTableSelectionChanged', 1, 1);
  }

  /** The link (or thought link) around index: its range and address. */
  linkAt(index) {
    const [leaf] = this.quill.getLeaf(index + 1);
    let node = leaf && leaf.domNode;
    while (node && node !== this.quill.root && !(node.tagName === 'A' || (node.classList && node.classList.contains('ql-brain-link')))) node = node.parentNode;
    if (!node || node === this.quill.root) return null;
    const blot = Quill.find(node);
    if (!blot) return null;
    return { index: blot.offset(this.quill.scroll), length: blot.length(), url: linkUrl(node), text: node.textContent };
  }

  reportLink(range) {
    const link = range.length === 0 ? this.linkAt(range.index) : null;
    const url = link ? link.url : null;
    if (url === this.lastLink) return;
    this.lastLink = url;
    if (url) this.report('OnLinkTooltipShown', url, false);
  }

  onClick(event) {
    const anchor = event.target.closest && event.target.closest('a, .ql-brain-link');
    if (anchor && this.quill.root.contains(anchor)) {
      event.preventDefault();
      this.lastLink = linkUrl(anchor);
      this.report('OnLinkClicked', this.lastLink, event.clientX, event.clientY);
    }
    const word = this.wordAt(this.quill.getSelection());
    this.report('OnMisspelledWordAtCursor', word && this.misspelled.has(word) ? word : null);
  }

  onPaste(event) {
    const data = event.clipboardData;
    if (!data || data.types.includes('text/html') || this.quill.getFormat()['code-block']) return;
    const text = data.getData('text/plain');
    if (!text) return;
    event.preventDefault();
    event.stopPropagation();
    this.insertMarkdown(text);
  }

  insertMarkdown(markdown) {
    const range = this.quill.getSelection(true);
    let delta = markdownToDelta(markdown);
    if (!markdown.includes('\n')) delta = delta.slice(0, delta.length() - 1);
    this.quill.updateContents(new Delta().retain(range.index).delete(range.length).concat(delta), Quill.sources.USER);
    this.quill.setSelection(range.index + delta.length(), Quill.sources.SILENT);
  }

  wordAt(range) {
    if (!range) return null;
    const text = this.quill.getText();
    let start = range.index;
    let end = range.index;
    while (start > 0 && /[\p{L}\p{N}']/u.test(text[start - 1])) start--;
    while (end < text.length && /[\p{L}\p{N}']/u.test(text[end])) end++;
    return end > start ? text.slice(start, end) : null;
  }

  scheduleSpellcheck() {
    clearTimeout(this.spellTimer);
    this.spellTimer = setTimeout(() => this.refreshTextProcessing(), SPELLCHECK_DELAY_MS);
  }

  async refreshTextProcessing() {
    if (!window.CSS || !CSS.highlights || this.disposed) return;
    const words = [...new Set(this.quill.getText().match(/[\p{L}']+/gu) || [])];
    const misspelled = words.length ? await this.dotNetRef.invokeMethodAsync('GetMisspelledWordsAsync', words).catch(() => []) : [];
    this.misspelled = new Set(misspelled || []);
    const ranges = [];
    if (this.misspelled.size) {
      const walker = document.createTreeWalker(this.quill.root, NodeFilter.SHOW_TEXT);
      for (let node = walker.nextNode(); node; node = walker.nextNode()) {
        for (const match of node.data.matchAll(/[\p{L}']+/gu)) {
          if (!this.misspelled.has(match[0])) continue;
          const range = new Range();
          range.setStart(node, match.index);
          range.setEnd(node, match.index + match[0].length);
          ranges.push(range);
        }
      }
    }
    this.highlight = this.highlight || new Highlight();
    this.highlight.clear();
    ranges.forEach(range => this.highlight.add(range));
    CSS.highlights.set('venus-misspelled', this.highlight);
  }

  /** A command that arrives right after its own shortcut key was already done by the editor. */
  isEchoOfKey(commandId) {
    const key = KEY_COMMANDS[commandId];
    return key && this.lastKey.key === key && Date.now() - this.lastKey.time < 500;
  }

  async executeCommand(commandId) {
    if (this.isEchoOfKey(commandId)) return;
    const quill = this.quill;
    const range = quill.getSelection(true);
    if (TOGGLE_FORMATS[commandId]) {
      const [name, value] = TOGGLE_FORMATS[commandId];
      quill.format(name, quill.getFormat(range)[name] === value ? false : value, Quill.sources.USER);
      return;
    }
    if (PARAGRAPH_STYLES[commandId]) return this.setParagraphStyle(PARAGRAPH_STYLES[commandId]);
    if (TABLE_COMMANDS[commandId]) {
      quill.getModule('table')[TABLE_COMMANDS[commandId]]();
      return;
    }
    switch (commandId) {
      case 'Notes.Undo': return quill.history.undo();
      case 'Notes.Redo': return quill.history.redo();
      case 'Notes.SelectAll': return quill.setSelection(0, quill.getLength(), Quill.sources.USER);
      case 'Notes.Formatting.Remove': return quill.removeFormat(range.index, range.length, Quill.sources.USER);
      case 'Notes.ParagraphFormatting.Indent': return quill.format('indent', '+1', Quill.sources.USER);
      case 'Notes.ParagraphFormatting.Outdent': return quill.format('indent', '-1', Quill.sources.USER);
      case 'Notes.ParagraphFormatting.JustifyLeft': return this.setTextAlign('left');
      case 'Notes.ParagraphFormatting.JustifyCenter': return this.setTextAlign('center');
      case 'Notes.ParagraphFormatting.JustifyRight': return this.setTextAlign('right');
      case 'Notes.InsertTable': return this.insertTable(3, 3);
      case 'Notes.InsertHorizontalRule':
        quill.insertEmbed(range.index, 'divider', '---', Quill.sources.USER);
        return quill.setSelection(range.index + 1, Quill.sources.SILENT);
      case 'Notes.InsertDate':
        quill.insertText(range.index, new Date().toLocaleDateString(), Quill.sources.USER);
        return;
      case 'Notes.InsertMathematicalExpression': return this.promptMath();
      case 'Notes.InsertImage': return this.promptImage();
      case 'Notes.InsertThoughtOrWebLink':
      case 'Notes.EditLink': return this.promptLink();
      case 'Notes.RemoveLink': return this.updateLink(null, '');
      case 'Notes.OpenLink': {
        const link = this.linkAt(range.index);
        if (link && /^https?:/i.test(link.url)) window.open(link.url, '_blank');
        return;
      }
      case 'Notes.CopyLink': {
        const link = this.linkAt(range.index);
        if (link) await writeClipboard(link.url);
        return;
      }
      case 'Notes.Copy':
      case 'Notes.Cut': {
        if (!range.length) return;
        await writeClipboard(quill.getText(range.index, range.length), quill.getSemanticHTML(range.index, range.length));
        if (commandId === 'Notes.Cut') quill.deleteText(range.index, range.length, Quill.sources.USER);
        return;
      }
      case 'Notes.CopyAsMarkdown': return writeClipboard(range.length ? this.getSelectedMarkdown() : this.getMarkdown());
      case 'Notes.CopyAsHtmlSource': return writeClipboard(range.length ? quill.getSemanticHTML(range.index, range.length) : quill.getSemanticHTML());
      case 'Notes.CopyAsPlainText': return writeClipboard(range.length ? quill.getText(range.index, range.length) : quill.getText());
      case 'Notes.Paste':
      case 'Notes.PasteWithoutFormatting': {
        const text = await navigator.clipboard.readText().catch(() => '');
        if (!text) return;
        if (commandId === 'Notes.Paste') return this.insertMarkdown(text);
        return this.insertPlainText(text, false);
      }
      case 'Notes.MoveLineUp':
      case 'Notes.MoveLineDown': return this.moveLine(commandId === 'Notes.MoveLineUp' ? -1 : 1);
      case 'Notes.FindReplace': return this.toggleFindReplaceBar();
    }
  }

  moveLine(direction) {
    const quill = this.quill;
    const range = quill.getSelection(true);
    const [line] = quill.getLine(range.index);
    const other = direction < 0 ? line.prev : line.next;
    if (!other || !line.domNode || line.statics.blotName === 'table') return;
    const start = line.offset(quill.scroll);
    const content = quill.getContents(start, line.length());
    const offsetInLine = range.index - start;
    quill.deleteText(start, line.length(), Quill.sources.USER);
    const target = direction < 0 ? other.offset(quill.scroll) : start + other.length();
    quill.updateContents(new Delta().retain(target).concat(content), Quill.sources.USER);
    quill.setSelection(target + offsetInLine, Quill.sources.SILENT);
  }

  /** style: the bus's name ("header1", "list-bullet") or ParagraphStyleDialog's ("heading1", "listbullet"). */
  setParagraphStyle(style) {
    style = DIALOG_STYLES[style] || String(style || '').replace(/^heading/, 'header');
    const quill = this.quill;
    const range = quill.getSelection(true);
    quill.formatLine(range.index, range.length, { header: false, list: false, 'code-block': false, blockquote: false }, Quill.sources.USER);
    const header = /^header(\d)$/.exec(style || '');
    if (header) quill.formatLine(range.index, range.length, 'header', Number(header[1]), Quill.sources.USER);
    else if (style === 'list-bullet') quill.formatLine(range.index, range.length, 'list', 'bullet', Quill.sources.USER);
    else if (style === 'list-ordered') quill.formatLine(range.index, range.length, 'list', 'ordered', Quill.sources.USER);
    else if (style === 'list-check') quill.formatLine(range.index, range.length, 'list', 'unchecked', Quill.sources.USER);
    else if (style === 'code-block') quill.formatLine(range.index, range.length, 'code-block', 'plain', Quill.sources.USER);
  }

  setForeColor(color) {
    this.quill.format('color', color || false, Quill.sources.USER);
  }

  setBackColor(color) {
    this.quill.format('background', color || false, Quill.sources.USER);
  }

  setTextAlign(align) {
    this.quill.format('align', align && align !== 'left' ? align : false, Quill.sources.USER);
  }

  insertTable(rows, cols) {
    this.quill.getSelection(true);
    this.quill.getModule('table').insertTable(rows, cols);
  }

  setTextScale(scale) {
    this.textScale = scale || 100;
    this.quill.root.style.fontSize = this.textScale + '%';
    this.report('OnTextScaleChanged', this.textScale);
  }

  applySettings(settings) {
    this.settings = settings || {};
    this.scheduleSpellcheck();
  }

  focus(xPosition, atLastLine, atStart, scrollIntoView) {
    const quill = this.quill;
    quill.focus({ preventScroll: !scrollIntoView });
    if (atStart) quill.setSelection(0, 0, Quill.sources.USER);
    else if (atLastLine) {
      const [line] = quill.getLine(quill.getLength() - 1);
      quill.setSelection(line ? line.offset(quill.scroll) : 0, 0, Quill.sources.USER);
    } else if (xPosition != null) {
      let index = 0;
      const firstLength = quill.getLine(0)[0] ? quill.getLine(0)[0].length() : 1;
      for (let i = 0; i < firstLength; i++) {
        const bounds = quill.getBounds(i);
        if (bounds && bounds.left > xPosition) break;
        index = i;
      }
      quill.setSelection(index, 0, Quill.sources.USER);
    }
  }

  insertPlainText(text, insertParagraph) {
    const range = this.quill.getSelection(true);
    let value = String(text || '');
    if (insertParagraph && range.index > 0 && this.quill.getText(range.index - 1, 1) !== '\n') value = '\n' + value;
    this.quill.deleteText(range.index, range.length, Quill.sources.USER);
    this.quill.insertText(range.index, value, Quill.sources.USER);
    this.quill.setSelection(range.index + value.length, Quill.sources.SILENT);
  }

  insertLink(text, url) {
    const quill = this.quill;
    const range = quill.getSelection() || this.savedRange || { index: quill.getLength() - 1, length: 0 };
    quill.focus();
    if (range.length > 0) {
      quill.formatText(range.index, range.length, 'link', url, Quill.sources.USER);
      quill.setSelection(range.index + range.length, Quill.sources.SILENT);
    } else {
      const label = text || url;
      quill.insertText(range.index, label, { link: url }, Quill.sources.USER);
      quill.insertText(range.index + label.length, ' ', { link: false }, Quill.sources.USER);
      quill.setSelection(range.index + label.length + 1, Quill.sources.SILENT);
    }
  }

  updateLink(text, url) {
    const quill = this.quill;
    const range = quill.getSelection() || this.savedRange;
    if (!range) return;
    const link = this.linkAt(range.index) || (range.length ? { index: range.index, length: range.length, text: quill.getText(range.index, range.length) } : null);
    if (!link) return this.insertLink(text, url);
    if (text && text !== link.text) {
      quill.deleteText(link.index, link.length, Quill.sources.USER);
      quill.insertText(link.index, text, Quill.sources.USER);
      link.length = text.length;
    }
    quill.formatText(link.index, link.length, { link: url || false, brainlink: false }, Quill.sources.USER);
  }

  editLink() {
    const range = this.quill.getSelection() || this.savedRange;
    const link = range && this.linkAt(range.index);
    if (link) this.quill.setSelection(link.index, link.length, Quill.sources.USER);
    return this.promptLink(link);
  }

  insertImages(...paths) {
    const quill = this.quill;
    const range = quill.getSelection(true);
    let index = range.index;
    for (const path of paths) {
      const src = /^[a-z][a-z0-9+.\-]*:/i.test(path) || path.startsWith('.') ? path : 'file://' + path.replace(/\\/g, '/');
      quill.insertEmbed(index++, 'image', src, Quill.sources.USER);
    }
    quill.setSelection(index, Quill.sources.SILENT);
  }

  print() {
    const frame = document.createElement('iframe');
    frame.style.cssText = 'position:fixed;width:0;height:0;border:0;';
    document.body.appendChild(frame);
    const doc = frame.contentDocument;
    doc.open();
    doc.write(`<html><head><link rel="stylesheet" href="${stylesheet.href}"></head><body><div class="ql-editor">${this.quill.getSemanticHTML()}</div></body></html>`);
    doc.close();
    frame.onload = () => {
      frame.contentWindow.print();
      setTimeout(() => frame.remove(), 1000);
    };
  }

  // ---- find and replace ----

  findMatches(p) {
    const text = this.quill.getText();
    if (!p || !p.findText) return [];
    let source = p.useRegex ? p.findText : p.findText.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');
    if (p.wholeWord) source = '\\b' + source + '\\b';
    const rx = new RegExp(source, p.caseSensitive ? 'g' : 'gi');
    const matches = [];
    for (const m of text.matchAll(rx)) if (m[0].length) matches.push({ index: m.index, length: m[0].length });
    return matches;
  }

  findReplace(p) {
    const quill = this.quill;
    let matches;
    try {
      matches = this.findMatches(p);
    } catch {
      return this.matchInfo(0, 0);
    }
    const range = quill.getSelection() || this.savedRange || { index: 0, length: 0 };
    const action = typeof p.action === 'string' ? ['FindNext', 'FindPrevious', 'Replace', 'ReplaceAll'].indexOf(p.action) : p.action;
    if (action === 3) {
      for (const m of matches.reverse()) {
        quill.deleteText(m.index, m.length, Quill.sources.USER);
        quill.insertText(m.index, p.replaceText || '', Quill.sources.USER);
      }
      return this.matchInfo(0, 0);
    }
    if (action === 2) {
      const current = matches.find(m => m.index === range.index && m.length === range.length);
      if (current) {
        quill.deleteText(current.index, current.length, Quill.sources.USER);
        quill.insertText(current.index, p.replaceText || '', Quill.sources.USER);
        quill.setSelection(current.index + (p.replaceText || '').length, 0, Quill.sources.SILENT);
        matches = this.findMatches(p);
      }
    }
    if (!matches.length) return this.matchInfo(0, 0);
    const position = quill.getSelection() || range;
    let found = action === 1
      ? [...matches].reverse().find(m => m.index < position.index) || matches[matches.length - 1]
      : matches.find(m => m.index >= position.index + (action === 0 ? position.length : 0)) || matches[0];
    quill.setSelection(found.index, found.length, Quill.sources.USER);
    this.matchInfo(matches.indexOf(found) + 1, matches.length);
  }

  // The match position goes to the app and into the find bar's info.
  matchInfo(current, total) {
    if (this.findBar) this.findBar.lastChild.textContent = total ? `${current}/${total}` : '0';
    return this.report('OnFindReplaceMatchInfo', current, total);
  }

  toggleFindReplaceBar() {
    if (this.findBar) {
      this.findBar.remove();
      this.findBar = null;
      return;
    }
    const bar = document.createElement('div');
    bar.className = 'venus-find-bar';
    const selected = this.quill.getSelection();
    const find = Object.assign(document.createElement('input'), { placeholder: 'Find', value: selected && selected.length ? this.quill.getText(selected.index, selected.length) : '' });
    const replace = Object.assign(document.createElement('input'), { placeholder: 'Replace' });
    const info = document.createElement('span');
    const run = action => this.findReplace({ findText: find.value, replaceText: replace.value, action });
    const button = (label, action) => Object.assign(document.createElement('button'), { textContent: label, type: 'button', onclick: () => run(action) });
    // Enter finds in the bar: it must not also reach the editor, which the found selection focuses.
    find.addEventListener('keydown', e => { if (e.key === 'Enter') { e.preventDefault(); run(e.shiftKey ? 1 : 0); find.focus(); } if (e.key === 'Escape') this.toggleFindReplaceBar(); });
    bar.append(find, button('↑', 1), button('↓', 0), replace, button('Replace', 2), button('All', 3), info);
    this.host.insertBefore(bar, this.container);
    this.findBar = bar;
    find.focus();
  }

  // ---- small input popups for math, images and links ----

  popup(build) {
    if (this.popupElement) this.popupElement.remove();
    const range = this.quill.getSelection(true);
    const bounds = this.quill.getBounds(range.index) || { left: 0, bottom: 0 };
    const box = document.createElement('div');
    box.className = 'venus-editor-popup';
    box.style.left = Math.max(0, bounds.left) + 'px';
    box.style.top = bounds.bottom + 6 + 'px';
    const close = () => {
      box.remove();
      this.popupElement = null;
      this.quill.setSelection(range, Quill.sources.SILENT);
    };
    build(box, range, close);
    box.addEventListener('keydown', e => { if (e.key === 'Escape') close(); });
    this.container.appendChild(box);
    this.popupElement = box;
    const input = box.querySelector('input,textarea');
    if (input) input.focus();
  }

  popupRow(box, label, value, onOk, close) {
    const input = Object.assign(document.createElement('input'), { value: value || '', placeholder: label });
    const ok = Object.assign(document.createElement('button'), { textContent: 'OK', type: 'button' });
    const submit = () => { const v = input.value.trim(); close(); if (v) onOk(v); };
    ok.onclick = submit;
    input.addEventListener('keydown', e => { if (e.key === 'Enter') { e.preventDefault(); submit(); } });
    box.append(input, ok);
    return input;
  }

  promptMath() {
    this.popup((box, range, close) => {
      const preview = document.createElement('div');
      preview.className = 'venus-math-preview';
      const input = this.popupRow(box, 'LaTeX, e.g. x^2', '', source => {
        this.quill.insertEmbed(range.index, 'formula', source, Quill.sources.USER);
        this.quill.setSelection(range.index + 1, Quill.sources.SILENT);
      }, close);
      input.addEventListener('input', () => renderMathPreviewInto(preview, input.value));
      box.append(preview);
    });
  }

  promptImage() {
    this.popup((box, range, close) => {
      const insert = src => {
        this.quill.insertEmbed(range.index, 'image', src, Quill.sources.USER);
        this.quill.setSelection(range.index + 1, Quill.sources.SILENT);
      };
      this.popupRow(box, 'Image address', '', insert, close);
      const file = Object.assign(document.createElement('input'), { type: 'file', accept: 'image/*' });
      file.onchange = () => {
        const reader = new FileReader();
        reader.onload = () => { close(); insert(reader.result); };
        if (file.files[0]) reader.readAsDataURL(file.files[0]);
      };
      box.append(file);
    });
  }

  promptLink(link) {
    this.popup((box, range, close) => {
      this.popupRow(box, 'Web address', link ? link.url : '', url => (link ? this.updateLink(null, url) : this.insertLink(range.length ? null : url, url)), close);
    });
  }

  setMarkdown(markdown, readOnly) {
    this.quill.enable(!readOnly);
    if ((markdown || '') !== this.getMarkdown()) this.setContents(markdown || '');
    this.lastMarkdown = markdown || '';
    this.reportCounts();
    this.scheduleSpellcheck();
  }

  destroy() {
    this.disposed = true;
    clearTimeout(this.contentTimer);
    clearTimeout(this.spellTimer);
    this.container.remove();
    if (this.findBar) this.findBar.remove();
  }
}

function renderMathPreviewInto(element, source) {
  try {
    katex.render(source || '', element, { throwOnError: false, displayMode: true });
  } catch (error) {
    element.textContent = String(error.message || error);
  }
}

export function createEditor(instanceId, dotNetRef, markdown, readOnly, placeholder) {
  if (instances.has(instanceId)) instances.get(instanceId).destroy();
  instances.set(instanceId, new VenusEditor(instanceId, dotNetRef, markdown, readOnly, placeholder));
}

export function destroyEditor(instanceId) {
  const instance = instances.get(instanceId);
  if (!instance) return;
  instance.destroy();
  instances.delete(instanceId);
}

/** Runs a batch of [{methodName, parameters}] on one instance; the results come back in order. */
export async function callInstanceMethod(instanceId, batch) {
  const instance = getInstance(instanceId);
  const results = [];
  for (const { methodName, parameters } of batch || []) {
    try {
      if (typeof instance[methodName] !== 'function') throw new Error('No editor method ' + methodName);
      const result = await instance[methodName](...(parameters || []));
      results.push(result === undefined ? null : result);
    } catch (error) {
      console.error('venus-editor', methodName, error);
      results.push(null);
    }
  }
  return results;
}

export function renderMathPreview(elementId, source) {
  const element = document.getElementById(elementId);
  if (element) renderMathPreviewInto(element, source);
}

export const quillExtensions = {
  convertDeltaToHtml(delta) {
    const quill = new Quill(document.createElement('div'));
    quill.setContents(delta);
    return quill.getSemanticHTML();
  },
};
