// Stand-in for the portal's Astro renderer app (Documentation:AstroRenderer:AppPath), which is not
// in the repository. The renderer is a whole program and is not rebuilt: this plain build script
// takes the place of its `node build.mjs`, run by NodeAstroBuildRunner. It reads the content that
// AstroPortalRenderer writes (CONTENT_FILE), and writes into OUT_DIR what the renderer reads back:
// {slug}/index.html and {slug}/index.md per page and API reference, sitemap.xml, robots.txt,
// llms.txt and llms-full.txt, with links under BASE_PATH. Markdown is shown as escaped text.
import { readFileSync, writeFileSync, mkdirSync } from 'node:fs';
import { join } from 'node:path';

const content = JSON.parse(readFileSync(process.env.CONTENT_FILE, 'utf8'));
const out = process.env.OUT_DIR;
const base = process.env.BASE_PATH ?? '';
const site = content.site ?? {};
const siteUrl = (site.baseUrl ?? '').replace(/\/$/, '');
const escape = (text) => String(text ?? '').replace(/[&<>"]/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);
const write = (path, text) => { mkdirSync(join(out, path, '..'), { recursive: true }); writeFileSync(join(out, path), text); };

const pages = [
  ...content.pages.map((p) => ({ slug: p.slug, title: p.title, markdown: p.content ?? '' })),
  ...content.apiReferences.map((r) => ({ slug: r.slug, title: r.specName, markdown: `${r.endpointCount} endpoints` })),
];
for (const page of pages) {
  const title = site.siteTitle ? `${page.title} | ${site.siteTitle}` : page.title;
  write(`${page.slug}/index.html`, `<!doctype html><html><head><meta charset="utf-8"><title>${escape(title)}</title>` +
    `</head><body><h1>${escape(page.title)}</h1>` +
    `<article><pre>${escape(page.markdown)}</pre></article></body></html>\n`);
  write(`${page.slug}/index.md`, `# ${page.title}\n\n${page.markdown}\n`);
}
write('sitemap.xml', '<?xml version="1.0" encoding="UTF-8"?>\n<urlset xmlns="http://www.sitemaps.org/schemas/sitemap/0.9">\n' +
  pages.map((p) => `  <url><loc>${escape(`${siteUrl}${base}/${p.slug}`)}</loc></url>\n`).join('') + '</urlset>\n');
write('robots.txt', `User-agent: *\nAllow: /\nSitemap: ${siteUrl}${base}/sitemap.xml\n`);
write('llms.txt', `# ${site.siteTitle ?? 'Documentation'}\n\n` + pages.map((p) => `- [${p.title}](${base}/${p.slug}/index.md)\n`).join(''));
write('llms-full.txt', pages.map((p) => `# ${p.title}\n\n${p.markdown}\n`).join('\n'));
console.log(`Built ${pages.length} pages into ${out}`);
