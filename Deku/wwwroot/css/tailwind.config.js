// Tailwind CSS v3 configuration for app.css, the app's one stylesheet. It scans the twelve parts'
// .cs and .razor files (the markup lives in C# render code) and the JS in their wwwroot folders.
// Rebuild: see README.md, "Stylesheet".

// The theme colours: each is a CSS variable holding "R G B" channels (app.tailwind.css gives the
// light and dark defaults; the theme code in venus-utils.js sets them at run time), so opacity
// modifiers such as bg-vapp-surface-1/50 work.
const channelColours = [
  // application surfaces and text (vapp) and user content (vusr)
  ...['vapp', 'vusr'].flatMap(set => [
    'accent', 'accent-danger', 'accent-decorative', 'accent-error', 'accent-primary', 'accent-primary-hover',
    'accent-secondary', 'accent-success', 'accent-warning', 'bg-app', 'bg-secondary', 'border', 'border-default',
    'border-focus', 'border-light', 'border-strong', 'border-subtle', 'btn', 'btn-active', 'btn-active-text',
    'btn-bg-active', 'btn-bg-hover', 'btn-hover', 'btn-selected', 'elevated-1', 'elevated-2', 'elevated-3',
    'elevated-4', 'glow-accent', 'glow-secondary', 'hover', 'icon', 'icon-active', 'icon-dim', 'icon-hover',
    'primary', 'scrollbar-thumb', 'scrollbar-thumb-hover', 'shadow-elevated', 'surface', 'surface-1',
    'surface-2', 'surface-2-mediumlight', 'surface-3', 'surface-danger', 'surface-selected',
    'surface-translucent', 'text', 'text-dim', 'text-muted', 'text-on-accent', 'text-primary',
    'text-primary-deepgreen', 'text-primary-light', 'text-primary-warning', 'text-primary-yellow',
    'text-secondary', 'text-warning', 'warning',
  ].map(name => `${set}-${name}`)),
  'bcolor-black', 'bcolor-page', 'bcolor-white', 'tcolor-deepblue', 'tcolor-faded', 'tcolor-white',
];

const colors = Object.fromEntries(channelColours.map(name => [name, `rgb(var(--${name}) / <alpha-value>)`]));
// The backdrops behind drawers and menus: their point is their transparency.
colors['semitransparent'] = 'rgb(var(--semitransparent) / 0.4)';
colors['semitransparentdark'] = 'rgb(var(--semitransparentdark) / 0.6)';
colors['transparentdark'] = 'rgb(var(--transparentdark) / 0)';

// Width breakpoints of Venus.Model.VenusConstants (the widths the C# compares against).
const screens = {
  '3xsm': '360px', '2xsm': '416px', sm: '640px', md: '768px', mdlg: '896px', lg: '1024px',
  xl: '1280px', '2xl': '1536px', '3xl': '1920px', '5xl': '2560px', '7xl': '3200px',
};

// Class names that code puts together at run time, so that no file holds them whole:
// "{size}:hidden" (HideLabelAtSize, HideAt), "hidden {size}:inline" (ThoughtIconButton),
// "@{size}:hidden" and "@{size}/{container}:hidden" (HintDecorator), "line-clamp-{n}", "text-{size}".
const containerSizes = ['xs', 'sm', 'md', 'lg', 'xl', '2xl', '3xl', '4xl', '5xl', '6xl', '7xl'];
const runtimeClasses = [
  ...Object.keys(screens).flatMap(size => [`${size}:hidden`, `${size}:inline`, `${size}:flex`]),
  ...containerSizes.flatMap(size => [`@${size}:hidden`, `@${size}/contentAreaInner:hidden`]),
  ...[1, 2, 3, 4, 5, 6].map(lines => `line-clamp-${lines}`),
  ...['3xs', '2xs', 'xs', 'sm', 'md', 'base', 'lg', 'xl', '2xl', '3xl'].map(size => `text-${size}`),
  'opacity-100',
];

/** @type {import('tailwindcss').Config} */
module.exports = {
  content: {
    relative: true,
    files: [
      '../../../*/src/**/*.{cs,razor}',
      '../../../*/wwwroot/js/**/*.js',
      { raw: runtimeClasses.join(' '), extension: 'html' },
    ],
  },
  darkMode: 'class',
  theme: {
    extend: {
      screens,
      colors,
      // Plain "border" and "divide" lines take the theme's border colour.
      borderColor: { DEFAULT: 'rgb(var(--vapp-border) / <alpha-value>)' },
      fontSize: {
        '3xs': ['0.5625rem', { lineHeight: '0.75rem' }],
        '2xs': ['0.625rem', { lineHeight: '0.875rem' }],
        md: ['0.9375rem', { lineHeight: '1.375rem' }],
      },
      keyframes: {
        'fade-in': { from: { opacity: '0' }, to: { opacity: '1' } },
        'slide-and-fade-in': {
          from: { opacity: '0', maxHeight: '0' },
          to: { opacity: '1', maxHeight: '100%' },
        },
        'slide-and-fade-out': {
          from: { opacity: '1', maxHeight: '100%' },
          to: { opacity: '0', maxHeight: '0' },
        },
        'pulse-bounce': {
          '0%, 100%': { transform: 'scale(1)', opacity: '1' },
          '50%': { transform: 'scale(0.92)', opacity: '0.6' },
        },
      },
      animation: {
        'fade-in': 'fade-in 0.2s ease-out',
        'slide-and-fade-in': 'slide-and-fade-in 0.3s ease-out forwards',
        'slide-and-fade-out': 'slide-and-fade-out 0.3s ease-out forwards',
        'pulse-bounce': 'pulse-bounce 1.5s ease-in-out infinite',
      },
    },
  },
  // The markup resets form controls the way @tailwindcss/forms styles them (focus:ring-0,
  // focus:ring-transparent, border-transparent on inputs).
  plugins: [require('@tailwindcss/forms'), require('@tailwindcss/container-queries')],
};
