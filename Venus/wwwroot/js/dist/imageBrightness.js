// Brightness of an image, for choosing the colour of a title drawn over it (Card, HeroImageSection).
const cache = new Map();

function loadImage(url) {
    return new Promise((resolve, reject) => {
        const image = new Image();
        image.crossOrigin = 'anonymous';
        image.onload = () => resolve(image);
        image.onerror = () => reject(new Error(`Could not load image ${url}`));
        image.src = url;
    });
}

export const ImageBrightness = {
    // Average perceived brightness of the image, 0 (black) to 1 (white), from a small copy of it.
    async getAverageBrightness(url) {
        if (cache.has(url)) return cache.get(url);
        const image = await loadImage(url);
        const size = 32;
        const canvas = document.createElement('canvas');
        canvas.width = size;
        canvas.height = size;
        const context = canvas.getContext('2d', { willReadFrequently: true });
        context.drawImage(image, 0, 0, size, size);
        const data = context.getImageData(0, 0, size, size).data;
        let total = 0, weight = 0;
        for (let i = 0; i < data.length; i += 4) {
            const alpha = data[i + 3] / 255;
            total += alpha * (0.299 * data[i] + 0.587 * data[i + 1] + 0.114 * data[i + 2]) / 255;
            weight += alpha;
        }
        const brightness = weight > 0 ? total / weight : 0;
        cache.set(url, brightness);
        return brightness;
    },
    // Text over a bright image is black, over a dark one white.
    getContrastingTextColor(brightness) {
        return brightness > 0.5 ? 'black' : 'white';
    },
};
