// The notes markdown (as Keza's MarkdownParseUtilities and FormattedTextLineHelper read and
// write it) to and from a Quill delta. One markdown line is one editor line:
//   line prefixes, in this order: "> " quote, justification tag ("<=>", ">=<", "=>", "<="),
//   tabs (indent), then "# " heading, "* " bullet, "- " open to-do, "+ " done to-do, "1. " number;
//   "```" fences a code region, four leading spaces are a code line, "---" a rule,
//   "|a|b|" a table row (optional ending :(key="value"): attributes, "<br/>" a newline in a cell);
//   inline: \ escapes, ** bold, * italic, <u></u> underline, ~~ strike, == highlight, ^ super,
//   ~ sub, `code`, $$math$$, [[thought]], [text](address), ![alt](address), <br>,
//   :{text:(style="color:#rrggbb"):}: colours; a link whose text is its address is written bare.
import Delta from 'quill-delta';

const JUSTIFICATION_TAGS = [['<=>', 'justify'], ['>=<', 'center'], ['=>', 'right'], ['<=', 'left']];
const TAG_OF_ALIGN = { justify: '<=>', center: '>=<', right: '=>', left: '<=' };
const FORMAT_TAGS = [
  { open: '**', close: '**', name: 'bold', value: true },
  { open: '~~', close: '~~', name: 'strike', value: true },
  { open: '==', close: '==', name: 'highlight', value: true },
  { open: '<u>', close: '</u>', name: 'underline', value: true, allowWhitespace: true },
  { open: '*', close: '*', name: 'italic', value: true },
  { open: '^', close: '^', name: 'script', value: 'super' },
  { open: '~', close: '~', name: 'script', value: 'sub' },
];
const URL_RX = /^[a-z][a-z0-9+.\-]{0,31}:\/\/[^\s<>\[\]]+/i;
const MAX_INDENT = 8;

/** Extra text of table rows (their ending attributes tag), kept by row id for writing back. */
export const rowAttributes = new Map();

let rowCounter = 0;
function newRowId() {
  rowCounter += 1;
  return 'row-' + Math.random().toString(36).slice(2, 6) + rowCounter.toString(36);
}

export function isCodeRegionBorder(line) {
  return line.trimStart().startsWith('```');
}

export function isHorizontalRule(text) {
  const t = text.trim();
  return t.length >= 3 && /^(-+|\*+|_+)$/.test(t);
}

function isCodeLine(line) {
  return line.startsWith('    ') && line.trim().length > 0 && !isCodeRegionBorder(line);
}

function getJustification(text) {
  for (const [tag, align] of JUSTIFICATION_TAGS) {
    if (text.startsWith(tag)) return { align, rest: text.slice(tag.length) };
  }
  return { align: null, rest: text };
}

/** Indexes of the unescaped pipes of a row, outside inline code, before any ending attributes. */
function pipeIndexes(line, end) {
  const result = [];
  let inCode = false;
  for (let i = 0; i < end; i++) {
    const c = line[i];
    if (c === '\\') { i++; continue; }
    if (c === '`') inCode = !inCode;
    else if (c === '|' && !inCode) result.push(i);
  }
  return result;
}

const ATTRIBUTES_RX = /:\((?:\s*\w+="[^"]*")*\s*\):\s*$/;

/** "|a|b|" gives { cells: ["a", "b"], attributes: "" }; null when the line is no table row. */
export function parseTableRow(line) {
  const { rest } = getJustification(line.trimStart());
  if (!rest.startsWith('|')) return null;
  const match = ATTRIBUTES_RX.exec(line);
  const end = match ? match.index : line.length;
  const pipes = pipeIndexes(line, end);
  if (pipes.length < 2) return null;
  const cells = [];
  for (let k = 0; k + 1 < pipes.length; k++) cells.push(line.slice(pipes[k] + 1, pipes[k + 1]));
  return { cells, attributes: match ? match[0].trim() : '' };
}

/** Quote level, justification, tabs and the paragraph type marker of one line. */
export function parseLinePrefix(line) {
  let i = 0;
  let quote = 0;
  while (i < line.length && line[i] === '>' && !line.startsWith('>=<', i)) {
    quote++;
    i++;
    if (line[i] === ' ') i++;
  }
  const { align, rest } = getJustification(line.slice(i));
  let tabs = 0;
  let j = 0;
  while (j < rest.length) {
    if (rest[j] === '\t') { tabs++; j++; }
    else if (rest.startsWith('    ', j)) { tabs++; j += 4; }
    else break;
  }
  const body = rest.slice(j);
  const result = { quote, align, tabs, type: 'normal', text: body };
  if (isHorizontalRule(body)) return { ...result, type: 'hr' };
  const heading = /^(#{1,6})(?: |$)/.exec(body);
  if (heading) return { ...result, type: 'header', level: heading[1].length, text: body.slice(heading[1].length + 1) };
  const bullet = { '* ': 'bullet', '- ': 'unchecked', '+ ': 'checked' }[body.slice(0, 2)];
  if (bullet) return { ...result, type: 'list', list: bullet, text: body.slice(2) };
  const ordered = /^(\d{1,9})\.(?: |$)/.exec(body);
  if (ordered) return { ...result, type: 'list', list: 'ordered', text: body.slice(ordered[0].length) };
  return result;
}

/** "[label](address)" at index i: the label, address and the index after it; else null. */
function matchLinkAt(text, i) {
  if (text[i] !== '[') return null;
  let depth = 0;
  let j = i;
  for (; j < text.length; j++) {
    const c = text[j];
    if (c === '\\') { j++; continue; }
    if (c === '[') depth++;
    else if (c === ']' && --depth === 0) break;
  }
  if (j >= text.length || text[j + 1] !== '(') return null;
  let parens = 0;
  let k = j + 1;
  for (; k < text.length; k++) {
    if (text[k] === '(') parens++;
    else if (text[k] === ')' && --parens === 0) break;
  }
  if (k >= text.length) return null;
  return { label: text.slice(i + 1, j), url: text.slice(j + 2, k), end: k + 1 };
}

/** ":{inner:(style="..."):}:" at index i, nested spans counted. */
function matchStyleSpanAt(text, i) {
  let depth = 0;
  for (let j = i; j < text.length - 1; j++) {
    if (text[j] === '\\') { j++; continue; }
    if (text.startsWith(':{', j)) { depth++; j++; }
    else if (text.startsWith('}:', j) && --depth === 0) {
      const inner = text.slice(i + 2, j);
      const style = /:\(style="([^"]*)"\):$/.exec(inner);
      if (!style) return null;
      const attributes = {};
      for (const pair of style[1].split(';')) {
        const [name, value] = pair.split(':').map(s => s && s.trim());
        if (name === 'color' && value) attributes.color = value;
        else if (name === 'background-color' && value) attributes.background = value;
      }
      return { inner: inner.slice(0, style.index), attributes, end: j + 2 };
    }
  }
  return null;
}

function trimUrl(url) {
  let end = url.length;
  while (end > 0 && '.,;:!?\'"'.includes(url[end - 1])) end--;
  url = url.slice(0, end);
  while (url.endsWith(')') && (url.match(/\(/g) || []).length < (url.match(/\)/g) || []).length) url = url.slice(0, -1);
  return url;
}

function compact(attributes) {
  const result = {};
  for (const key of Object.keys(attributes)) if (attributes[key] != null && attributes[key] !== false) result[key] = attributes[key];
  return Object.keys(result).length ? result : undefined;
}

/** Appends the inline content of one line (or cell, or link label) to delta. */
export function parseInline(text, baseAttributes, delta) {
  const open = new Map();
  let buffer = '';
  const current = () => {
    const attributes = { ...baseAttributes };
    for (const [name, value] of open) attributes[name] = value;
    return attributes;
  };
  const flush = () => {
    if (buffer) delta.insert(buffer, compact(current()));
    buffer = '';
  };
  let i = 0;
  while (i < text.length) {
    const c = text[i];
    if (c === '\\' && i + 1 < text.length) {
      buffer += text[i + 1];
      i += 2;
      continue;
    }
    if (c === '`') {
      const close = text.indexOf('`', i + 1);
      if (close > i + 1) {
        flush();
        delta.insert(text.slice(i + 1, close), compact({ ...current(), code: true }));
        i = close + 1;
        continue;
      }
    }
    if (text.startsWith('$$', i)) {
      const close = text.indexOf('$$', i + 2);
      if (close > i + 2) {
        flush();
        delta.insert({ formula: text.slice(i + 2, close) }, compact(current()));
        i = close + 2;
        continue;
      }
    }
    const br = text.startsWith('<br>', i) ? 4 : text.startsWith('<br/>', i) ? 5 : 0;
    if (br) {
      flush();
      delta.insert({ softbreak: true });
      i += br;
      continue;
    }
    if (text.startsWith('[[', i)) {
      const close = text.indexOf(']]', i + 2);
      if (close > i + 2) {
        flush();
        delta.insert(text.slice(i + 2, close), compact({ ...current(), brainlink: true }));
        i = close + 2;
        continue;
      }
    }
    if (c === '!' && text[i + 1] === '[') {
      const link = matchLinkAt(text, i + 1);
      if (link) {
        flush();
        delta.insert({ image: link.url }, compact({ ...current(), alt: link.label || null }));
        i = link.end;
        continue;
      }
    }
    if (c === '[') {
      const link = matchLinkAt(text, i);
      if (link) {
        flush();
        parseInline(link.label, { ...current(), link: link.url }, delta);
        i = link.end;
        continue;
      }
    }
    if (text.startsWith(':{', i)) {
      const span = matchStyleSpanAt(text, i);
      if (span) {
        flush();
        parseInline(span.inner, { ...current(), ...span.attributes }, delta);
        i = span.end;
        continue;
      }
    }
    if (!baseAttributes.link && /[a-z]/i.test(c) && (i === 0 || /\s/.test(text[i - 1]))) {
      const url = URL_RX.exec(text.slice(i));
      if (url) {
        const address = trimUrl(url[0]);
        flush();
        delta.insert(address, compact({ ...current(), link: address }));
        i += address.length;
        continue;
      }
    }
    let tagFound = false;
    for (const tag of FORMAT_TAGS) {
      const isOpen = open.get(tag.name) === tag.value;
      const marker = isOpen ? tag.close : tag.open;
      if (!text.startsWith(marker, i)) continue;
      if (!isOpen) {
        if (open.has(tag.name)) continue;
        const after = i + marker.length;
        if (text.indexOf(tag.close, after) <= after) continue;
        if (!tag.allowWhitespace && /\s/.test(text[after])) continue;
      }
      flush();
      if (isOpen) open.delete(tag.name);
      else open.set(tag.name, tag.value);
      i += marker.length;
      tagFound = true;
      break;
    }
    if (tagFound) continue;
    buffer += c;
    i++;
  }
  flush();
  return delta;
}

/** The delta of a whole note. */
export function markdownToDelta(markdown) {
  const delta = new Delta();
  const lines = (markdown || '').replace(/\r\n?/g, '\n').split('\n');
  let inCodeRegion = false;
  let rowId = null;
  for (const line of lines) {
    if (inCodeRegion) {
      if (isCodeRegionBorder(line)) inCodeRegion = false;
      else codeLine(line).forEach(op => delta.push(op));
      continue;
    }
    if (isCodeRegionBorder(line)) {
      inCodeRegion = true;
      continue;
    }
    const row = parseTableRow(line);
    if (row) {
      rowId = newRowId();
      if (row.attributes) rowAttributes.set(rowId, row.attributes);
      for (const cell of row.cells) {
        parseInline(cell, {}, delta);
        delta.insert('\n', { table: rowId });
      }
      continue;
    }
    if (isCodeLine(line)) {
      codeLine(line.slice(4)).forEach(op => delta.push(op));
      continue;
    }
    const prefix = parseLinePrefix(line);
    if (prefix.type === 'hr') {
      delta.insert({ divider: prefix.text.trim() });
      continue;
    }
    parseInline(prefix.text, {}, delta);
    const attributes = {};
    if (prefix.type === 'header') attributes.header = prefix.level;
    else if (prefix.type === 'list') attributes.list = prefix.list;
    else if (prefix.quote > 0) attributes.blockquote = true;
    if (prefix.tabs > 0) attributes.indent = Math.min(prefix.tabs, MAX_INDENT);
    if (prefix.align && prefix.align !== 'left') attributes.align = prefix.align;
    delta.insert('\n', compact(attributes));
  }
  return delta;
}

function codeLine(text) {
  const ops = [];
  if (text) ops.push({ insert: text });
  ops.push({ insert: '\n', attributes: { 'code-block': 'plain' } });
  return ops;
}

/** Splits a delta into its lines: { ops, attributes } each; a block embed is a line of its own. */
export function splitLines(delta) {
  const lines = [];
  let ops = [];
  for (const op of delta.ops) {
    if (typeof op.insert !== 'string') {
      if (op.insert && op.insert.divider != null) {
        if (ops.length) lines.push({ ops, attributes: {} });
        lines.push({ ops: [op], attributes: {}, divider: op.insert.divider });
        ops = [];
      } else ops.push(op);
      continue;
    }
    const parts = op.insert.split('\n');
    parts.forEach((part, index) => {
      if (part) ops.push({ insert: part, attributes: op.attributes });
      if (index < parts.length - 1) {
        lines.push({ ops, attributes: op.attributes || {} });
        ops = [];
      }
    });
  }
  if (ops.length) lines.push({ ops, attributes: {} });
  return lines;
}

const ORDER = ['bold', 'italic', 'underline', 'strike', 'highlight', 'script', 'color', 'background', 'link', 'brainlink', 'code'];
const TRIMMED = ['bold', 'italic', 'strike', 'highlight', 'script'];

function isWhitespaceItem(item) {
  return item.ch !== undefined && /\s/.test(item.ch);
}

function escapeCharacter(ch, next, prev, inTable) {
  if ('\\`*[]~^'.includes(ch)) return '\\' + ch;
  if (ch === '|' && inTable) return '\\|';
  if ((ch === '=' && next[0] === '=') || (ch === '$' && next[0] === '$')) return '\\' + ch;
  if (ch === ':' && next[0] === '{') return '\\:';
  if (ch === '}' && next[0] === ':') return '\\}';
  if (ch === '<' && /^(u>|\/u>|br)/.test(next)) return '\\<';
  return ch;
}

function opener(name, value, state) {
  switch (name) {
    case 'bold': return '**';
    case 'italic': return '*';
    case 'underline': return '<u>';
    case 'strike': return '~~';
    case 'highlight': return '==';
    case 'script': return value === 'sub' ? '~' : '^';
    case 'color': case 'background': return ':{';
    case 'link': return state.bare ? '' : '[';
    case 'brainlink': return '[[';
    case 'code': return '`';
  }
  return '';
}

function closer(name, value, state) {
  switch (name) {
    case 'underline': return '</u>';
    case 'color': return `:(style="color:${value}"):}:`;
    case 'background': return `:(style="background-color:${value}"):}:`;
    case 'link': return state.bare ? '' : `](${String(value).replace(/ /g, '%20').replace(/\)/g, '%29')})`;
    case 'brainlink': return ']]';
  }
  return opener(name, value, state);
}

/** The markdown of one line's (or cell's) inline content. */
export function inlineToMarkdown(ops, inTable) {
  const items = [];
  for (const op of ops) {
    const attributes = op.attributes || {};
    if (typeof op.insert === 'string') for (const ch of op.insert) items.push({ ch, attributes });
    else items.push({ embed: op.insert, attributes });
  }
  // Markers do not open before or close after whitespace: runs give up their edge spaces.
  for (const name of TRIMMED) {
    let start = 0;
    while (start < items.length) {
      const value = items[start].attributes[name];
      if (!value) { start++; continue; }
      let end = start;
      while (end < items.length && items[end].attributes[name] === value) end++;
      const strip = k => { const { [name]: _, ...rest } = items[k].attributes; items[k] = { ...items[k], attributes: rest }; };
      let a = start;
      while (a < end && isWhitespaceItem(items[a])) strip(a++);
      let b = end - 1;
      while (b >= a && isWhitespaceItem(items[b])) strip(b--);
      start = end;
    }
  }
  let out = '';
  const stack = [];
  for (let k = 0; k < items.length; k++) {
    const item = items[k];
    const wanted = ORDER.filter(name => item.attributes[name]).map(name => [name, item.attributes[name]]);
    let same = 0;
    while (same < stack.length && same < wanted.length && stack[same].name === wanted[same][0] && stack[same].value === wanted[same][1]) same++;
    while (stack.length > same) {
      const top = stack.pop();
      out += closer(top.name, top.value, top);
    }
    for (let w = same; w < wanted.length; w++) {
      const [name, value] = wanted[w];
      const state = { name, value, bare: false };
      if (name === 'link') {
        let end = k;
        let runText = '';
        while (end < items.length && items[end].attributes.link === value && items[end].ch !== undefined) runText += items[end++].ch;
        state.bare = runText === value && (end >= items.length || items[end].attributes.link !== value) && URL_RX.test(value) && w === wanted.length - 1;
      }
      out += opener(name, value, state);
      stack.push(state);
    }
    const raw = stack.some(s => s.name === 'code' || s.name === 'brainlink' || s.bare);
    if (item.embed) {
      if (item.embed.formula != null) out += '$$' + item.embed.formula + '$$';
      else if (item.embed.image != null) out += `![${item.attributes.alt || ''}](${item.embed.image})`;
      else if (item.embed.softbreak) out += inTable ? '<br/>' : '<br>';
    } else if (raw) {
      out += item.ch;
    } else {
      const next = items.slice(k + 1, k + 4).map(n => n.ch || '').join('');
      out += escapeCharacter(item.ch, next, k > 0 ? items[k - 1].ch : '', inTable);
    }
  }
  while (stack.length) {
    const top = stack.pop();
    out += closer(top.name, top.value, top);
  }
  return out;
}

/** A backslash before the first character of a plain line that would read as a prefix. */
function escapeLineStart(text) {
  if (/^(#{1,6}( |$)|>|[*\-+] |\d{1,9}\.( |$)|\||```|\t| |<=|=>)/.test(text) || isHorizontalRule(text)) return '\\' + text;
  return text;
}

/** The markdown of a whole note (or of a part of it). */
export function deltaToMarkdown(delta) {
  const lines = splitLines(delta);
  const out = [];
  let counters = [];
  let i = 0;
  while (i < lines.length) {
    const line = lines[i];
    const attributes = line.attributes;
    if (line.divider != null) {
      out.push(typeof line.divider === 'string' && isHorizontalRule(line.divider) ? line.divider : '---');
      counters = [];
      i++;
      continue;
    }
    if (attributes['code-block']) {
      out.push('```');
      while (i < lines.length && lines[i].attributes['code-block']) {
        out.push(lines[i].ops.map(op => typeof op.insert === 'string' ? op.insert : '').join(''));
        i++;
      }
      out.push('```');
      counters = [];
      continue;
    }
    if (attributes.table) {
      const id = attributes.table;
      const cells = [];
      while (i < lines.length && lines[i].attributes.table === id) cells.push(inlineToMarkdown(lines[i++].ops, true));
      out.push('|' + cells.join('|') + '|' + (rowAttributes.get(id) || ''));
      counters = [];
      continue;
    }
    const indent = attributes.indent || 0;
    let prefix = (attributes.blockquote ? '> ' : '') + (TAG_OF_ALIGN[attributes.align] || '') + '\t'.repeat(indent);
    let text = inlineToMarkdown(line.ops, false);
    if (attributes.header) {
      prefix += '#'.repeat(attributes.header) + (text ? ' ' : '');
      counters = [];
    } else if (attributes.list) {
      counters.length = Math.min(counters.length, indent + 1);
      if (attributes.list === 'ordered') {
        counters[indent] = (counters[indent] || 0) + 1;
        prefix += counters[indent] + '. ';
      } else {
        counters[indent] = 0;
        prefix += { bullet: '* ', unchecked: '- ', checked: '+ ' }[attributes.list] || '* ';
      }
    } else {
      counters = [];
      text = escapeLineStart(text);
    }
    out.push(prefix + text);
    i++;
  }
  return out.join('\n');
}
