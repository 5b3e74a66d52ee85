// PdfViewer's engine (pdf.js): the document is shown in the viewer's container ("viewerContainer" + id, with
// its .pdfViewer div). .NET learns the page count and current page (DocumentLoaded once the pages are laid
// out, SetPdfViewerMetaData on every page change), a document that cannot be loaded (ErrorWhileLoading with
// the error's name and message) and clicks on links that leave the document (OnAnnotationLinkClicked with
// the link's URL, page and rectangle). Calls without an id act on the viewer used last.
import * as pdfjsLib from './pdfjs/pdf.min.mjs';
import { EventBus, PDFFindController, PDFLinkService, PDFViewer } from './pdfjs/pdf_viewer.mjs';

pdfjsLib.GlobalWorkerOptions.workerSrc = new URL('./pdfjs/pdf.worker.min.mjs', import.meta.url).href;

const viewers = new Map();   // id -> viewer state
let current = null;
let searchWords = [];

const normalRotation = rotation => ((rotation % 360) + 360) % 360;

function pageInfo(state) {
    return { pageNumber: state.viewer.currentPageNumber, pagesCount: state.viewer.pagesCount };
}

function viewerFor(dotNetRef, id) {
    const container = document.getElementById('viewerContainer' + id);
    let state = viewers.get(id);
    if (!state || state.container !== container) {
        const eventBus = new EventBus();
        const linkService = new PDFLinkService({ eventBus });
        const findController = new PDFFindController({ eventBus, linkService });
        const viewer = new PDFViewer({
            container,
            viewer: container.querySelector('.pdfViewer'),
            eventBus,
            linkService,
            findController,
            imageResourcesPath: new URL('./pdfjs/images/', import.meta.url).href
        });
        linkService.setViewer(viewer);
        state = { container, eventBus, linkService, viewer, dotNetRef, document: null, scale: 1, rotation: 0 };
        eventBus.on('pagesinit', () => {
            viewer.currentScale = state.scale;
            viewer.pagesRotation = state.rotation;
            highlight(state);
            state.dotNetRef.invokeMethodAsync('DocumentLoaded', pageInfo(state));
        });
        eventBus.on('pagechanging', () => state.dotNetRef.invokeMethodAsync('SetPdfViewerMetaData', pageInfo(state)));
        container.addEventListener('click', e => linkClicked(state, e), true);
        viewers.set(id, state);
    }
    if (dotNetRef) {
        state.dotNetRef = dotNetRef;
    }
    current = state;
    return state;
}

// Links inside the document stay with pdf.js; any other link annotation goes to .NET instead of the browser.
function linkClicked(state, e) {
    const section = e.target.closest('section.linkAnnotation[data-annotation-id]');
    const anchor = section?.querySelector('a');
    if (!section || section.hasAttribute('data-internal-link') || (anchor && (anchor.getAttribute('href') || '#').startsWith('#'))) {
        return;
    }
    e.preventDefault();
    e.stopPropagation();
    const pageNumber = Number(section.closest('.page').dataset.pageNumber);
    state.document.getPage(pageNumber)
        .then(page => page.getAnnotations())
        .then(annotations => {
            const link = annotations.find(a => a.id === section.dataset.annotationId);
            if (link) {
                state.dotNetRef.invokeMethodAsync('OnAnnotationLinkClicked',
                    { url: link.url ?? link.unsafeUrl ?? '', pageNumber, rect: Array.from(link.rect) });
            }
        });
}

function highlight(state) {
    if (state.document) {
        state.eventBus.dispatch('find', {
            source: null, type: '', query: searchWords, caseSensitive: false, entireWord: false,
            highlightAll: true, findPrevious: false, matchDiacritics: false
        });
    }
}

export async function initialize(dotNetRef, id, scale, rotation, url, words) {
    searchWords = words ?? [];
    await loadDocument(dotNetRef, id, scale, rotation, url);
}

export async function loadDocument(dotNetRef, id, scale, rotation, url) {
    const state = viewerFor(dotNetRef, id);
    state.scale = scale;
    state.rotation = normalRotation(rotation);
    try {
        const pdf = await pdfjsLib.getDocument({ url }).promise;
        const previous = state.document;
        state.document = pdf;
        state.viewer.setDocument(pdf);
        state.linkService.setDocument(pdf);
        previous?.destroy();
    } catch (error) {
        await state.dotNetRef.invokeMethodAsync('ErrorWhileLoading', { errorName: error.name, errorMessage: error.message });
    }
}

export function setSearchWords(words) {
    searchWords = words ?? [];
    if (current) {
        highlight(current);
    }
}

export function firstPage(dotNetRef, id) {
    viewerFor(dotNetRef, id).viewer.currentPageNumber = 1;
}

export function previousPage(dotNetRef, id) {
    viewerFor(dotNetRef, id).viewer.previousPage();
}

export function nextPage(dotNetRef, id) {
    viewerFor(dotNetRef, id).viewer.nextPage();
}

export function lastPage(dotNetRef, id) {
    const { viewer } = viewerFor(dotNetRef, id);
    viewer.currentPageNumber = viewer.pagesCount;
}

export function gotoPage(dotNetRef, id, pageNumber) {
    viewerFor(dotNetRef, id).viewer.currentPageNumber = pageNumber;
}

export function zoomInOut(dotNetRef, id, scale) {
    const state = viewerFor(dotNetRef, id);
    state.scale = scale;
    if (state.document) {
        state.viewer.currentScale = scale;
    }
}

export function zoomFit() {
    if (current?.document) {
        current.viewer.currentScaleValue = 'page-width';
    }
}

export function fitToPage() {
    if (current?.document) {
        current.viewer.currentScaleValue = 'page-fit';
    }
}

// Shows the rectangle (PDF units) with a margin of padding times its width and height on each side.
export function zoomToRect(pageNumber, x1, y1, x2, y2, padding) {
    if (current?.document) {
        const dx = Math.abs(x2 - x1) * padding;
        const dy = Math.abs(y2 - y1) * padding;
        current.viewer.scrollPageIntoView({
            pageNumber,
            destArray: [null, { name: 'FitR' }, Math.min(x1, x2) - dx, Math.min(y1, y2) - dy, Math.max(x1, x2) + dx, Math.max(y1, y2) + dy]
        });
    }
}

export function rotate(dotNetRef, id, rotation) {
    const state = viewerFor(dotNetRef, id);
    state.rotation = normalRotation(rotation);
    if (state.document) {
        state.viewer.pagesRotation = state.rotation;
    }
}

export function rotateClockwise() {
    if (current?.document) {
        current.rotation = normalRotation(current.rotation + 90);
        current.viewer.pagesRotation = current.rotation;
    }
}

export function rotateCounterClockwise() {
    if (current?.document) {
        current.rotation = normalRotation(current.rotation - 90);
        current.viewer.pagesRotation = current.rotation;
    }
}

// Prints the document through the browser's own PDF view in a hidden frame.
let printFrame = null;
export async function print(dotNetRef, id, url) {
    const blob = await (await fetch(url)).blob();
    printFrame?.remove();
    printFrame = document.createElement('iframe');
    printFrame.style.display = 'none';
    printFrame.onload = () => printFrame.contentWindow.print();
    printFrame.src = URL.createObjectURL(new Blob([blob], { type: 'application/pdf' }));
    document.body.appendChild(printFrame);
}
