// FileSelection: the folder an export writes its files into (File System Access API), picked through the
// component's hidden button; PhotoSelection: the browser's own file picker on its hidden file input.
const folders = new Map();   // folder name -> directory handle
let folderRef = null;

export function clickSelectFolder(dotNetRef) {
    folderRef = dotNetRef;
    document.getElementById('selectFolderButton').click();
}

// The hidden button's onclick (FileSelection's markup) opens the picker; the chosen folder's name goes to
// .NET (DirectorySelected), a folder that cannot be used to DirectorySelectionError. Closing the picker
// reports nothing.
window.triggerSelectFolder = async function () {
    const dotNetRef = folderRef;
    try {
        const folder = await window.showDirectoryPicker({ mode: 'readwrite' });
        folders.set(folder.name, folder);
        await dotNetRef.invokeMethodAsync('DirectorySelected', folder.name);
    } catch (error) {
        if (error.name !== 'AbortError') {
            await dotNetRef.invokeMethodAsync('DirectorySelectionError', error.message);
        }
    }
};

// Writes (or overwrites) a file of the given base64 content in the folder picked under that name.
export async function createFile(folderName, fileName, base64) {
    const folder = folders.get(folderName);
    if (!folder) {
        throw new Error('Der Ordner "' + folderName + '" ist nicht ausgewählt.');
    }
    const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    const file = await folder.getFileHandle(fileName, { create: true });
    const writable = await file.createWritable();
    await writable.write(bytes);
    await writable.close();
}

// Opens the picker of PhotoSelection's file input; a picker closed without a file is reported to .NET
// (OnPhotoSelectionCancelled). Not every dialog raises 'cancel', so a window that has the focus back with
// no file chosen half a second later counts as cancelled too.
export function clickSelectPhoto(dotNetRef) {
    const input = document.getElementById('main-fotoselection-upload');
    let open = true;
    const cancelled = () => {
        if (open) {
            open = false;
            dotNetRef.invokeMethodAsync('OnPhotoSelectionCancelled');
        }
    };
    input.addEventListener('change', () => { open = false; }, { once: true });
    input.addEventListener('cancel', cancelled, { once: true });
    window.addEventListener('focus', () => setTimeout(cancelled, 500), { once: true });
    input.click();
}
